/// <summary>
/// Abstract base whose read-only name is set once through its protected constructor; three empty
/// sealed classes follow.
/// </summary>
internal abstract class FrameBase
{
	public readonly string Name;

	protected FrameBase(string name)
	{
		Name = name;
	}
}

internal sealed class FrameSlot
{
}

internal sealed class FrameFragment
{
}

internal sealed class FrameSource
{
}
