// Stand-in for the DevExpress layout and behavior types that the camera data source UI
// (Velvavel.Twain.DS.DirectX.UI) uses (no registry serves the suite): a table panel over
// TableLayoutPanel and an empty behavior manager.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace DevExpress.Utils.Layout
{
    public enum TablePanelEntityStyle { Absolute, Relative, AutoSize }

    public class TablePanelColumn
    {
        public TablePanelColumn(TablePanelEntityStyle style, float width)
        {
            Style = style;
            Width = width;
        }

        public TablePanelEntityStyle Style { get; }
        public float Width { get; }
    }

    public class TablePanelRow
    {
        public TablePanelRow(TablePanelEntityStyle style, float height)
        {
            Style = style;
            Height = height;
        }

        public TablePanelEntityStyle Style { get; }
        public float Height { get; }
    }

    /// <summary>Columns and rows sized absolutely, by percent or automatically, as their style says.</summary>
    public class TablePanel : TableLayoutPanel, ISupportInitialize
    {
        public TablePanel()
        {
            Columns = new EntityCollection<TablePanelColumn>(column =>
            {
                ColumnStyles.Add(new ColumnStyle(ToSizeType(column.Style), column.Width));
                ColumnCount = ColumnStyles.Count;
            });
            Rows = new EntityCollection<TablePanelRow>(row =>
            {
                RowStyles.Add(new RowStyle(ToSizeType(row.Style), row.Height));
                RowCount = RowStyles.Count;
            });
        }

        public EntityCollection<TablePanelColumn> Columns { get; }
        public EntityCollection<TablePanelRow> Rows { get; }

        public void BeginInit() { }
        public void EndInit() { }

        private static SizeType ToSizeType(TablePanelEntityStyle style) =>
            style == TablePanelEntityStyle.Relative ? SizeType.Percent : style == TablePanelEntityStyle.Absolute ? SizeType.Absolute : SizeType.AutoSize;

        public sealed class EntityCollection<T> : List<T>
        {
            private readonly System.Action<T> _added;
            internal EntityCollection(System.Action<T> added) => _added = added;

            public new void AddRange(IEnumerable<T> items)
            {
                foreach (T item in items)
                {
                    Add(item);
                    _added(item);
                }
            }
        }
    }
}

namespace DevExpress.Utils.Behaviors
{
    /// <summary>Attaches behaviors to controls; the camera data source UI attaches none.</summary>
    public class BehaviorManager : Component, ISupportInitialize
    {
        public BehaviorManager(IContainer container) => container?.Add(this);
        public void BeginInit() { }
        public void EndInit() { }
    }
}
