namespace Common
{
    /// <summary>
    /// Makes a member of a record type a column of its record set: how to render it, whether it
    /// shows, and where.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ColumnDescriptorAttribute : Attribute
    {
        public ColumnDescriptorAttribute(string renderer = null, bool visible = false, string justify = null, bool hidden = false, bool sortable = false, string width = null, int cellOffset = 0, string format = null, string hint = null, string headerStyle = null)
        {
            Renderer = renderer;
            IsVisible = visible;
            Justify = justify;
            IsHidden = hidden;
            IsSortable = sortable;
            Width = width;
            CellOffset = cellOffset;
            Format = format;
            Hint = hint;
            HeaderStyle = headerStyle;
        }

        public string Renderer { get; }

        public bool IsVisible { get; }

        public string Justify { get; set; }

        public bool IsHidden { get; set; }

        public bool IsSortable { get; }

        public string Width { get; set; }

        /// <summary>
        /// Orders the cell among the others: negative values move it to the front.
        /// </summary>
        public int CellOffset { get; set; }

        public string Format { get; }

        public string Hint { get; set; }

        public string HeaderStyle { get; set; }
    }
}
