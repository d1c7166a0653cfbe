/// <summary>
/// Holds one method's frame data (slots, fragments, owner, context, label) and exposes six bits of
/// Flags as boolean properties. Each property getter tests one bit, and each setter sets or clears
/// only that bit.
/// </summary>
internal sealed class MethodFrame : FrameBase
{
	/// <summary>
	/// The properties below use bits 0x10 through 0x200; any other bits stay as stored.
	/// </summary>
	public int Flags;

	public FrameSlot[] Slots;

	public FrameFragment[] Fragments;

	public int MaxDepth;

	public long Offset;

	public object Owner;

	public object Context;

	public string Label;

	public bool Enabled;

	internal FrameSource Source;

	internal System.Reflection.MethodBase Method;

	public bool IsOptimized
	{
		get
		{
			return (Flags & 0x20) == 32;
		}
		set
		{
			if (value)
			{
				Flags |= 32;
			}
			else
			{
				// -33 is ~32 in two's complement, so the AND clears only 0x20.
				Flags &= -33;
			}
		}
	}

	public bool IsTracked
	{
		get
		{
			return (Flags & 0x40) == 64;
		}
		set
		{
			if (value)
			{
				Flags |= 64;
			}
			else
			{
				Flags &= -65;
			}
		}
	}

	public bool IsVisible
	{
		get
		{
			return (Flags & 0x10) == 16;
		}
		set
		{
			if (value)
			{
				Flags |= 16;
			}
			else
			{
				Flags &= -17;
			}
		}
	}

	public bool IsPinned
	{
		get
		{
			return (Flags & 0x100) == 256;
		}
		set
		{
			if (value)
			{
				Flags |= 256;
			}
			else
			{
				Flags &= -257;
			}
		}
	}

	public bool IsDeferred
	{
		get
		{
			return (Flags & 0x200) == 512;
		}
		set
		{
			if (value)
			{
				Flags |= 512;
			}
			else
			{
				Flags &= -513;
			}
		}
	}

	public bool IsCached
	{
		get
		{
			return (Flags & 0x80) == 128;
		}
		set
		{
			if (value)
			{
				Flags |= 128;
			}
			else
			{
				Flags &= -129;
			}
		}
	}

	public MethodFrame(string name)
		: base(name)
	{
		// A new frame starts with MaxDepth 8.
		MaxDepth = 8;
	}
}
