namespace CFS.Commands.Database
{
    /// <summary>
    /// The columns of a record type, as its [ColumnDescriptor] members give them.
    /// </summary>
    public class RecordSetDescriptor
    {
        public string RecordType;
        public List<Column> Columns;

        public class Column
        {
            public string Name;
            public string Renderer;
            public bool IsVisible;
            public string Justify;
            public bool IsHidden;
            public bool IsSortable;
            public string Width;
            public int CellOffset;
            public string Format;
            public string Hint;
            public string HeaderStyle;
        }
    }
}
