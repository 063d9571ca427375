using System.Reflection;
using CFS.Commands;
using CFS.Commands.Database;
using Common;

namespace CFS.Database
{
    public static class RecordSetDescriptorFactory
    {
        /// <summary>
        /// For a RecordSource&lt;T&gt; the columns are those of T, else those of the type itself:
        /// each public field or property with [ColumnDescriptor], base class members first, each
        /// class's in declaration order.
        /// </summary>
        public static RecordSetDescriptor GetDescriptor(Type type)
        {
            Type recordtype = type;
            // Walks base types, so a subclass such as Orders : RecordSource<Order> yields Order;
            // other types keep themselves.
            for (Type t = type; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(RecordSource<>))
                {
                    recordtype = t.GetGenericArguments()[0];
                    break;
                }
            }

            var hierarchy = new List<Type>();
            for (Type t = recordtype; t != null; t = t.BaseType)
            {
                // Inserting at the front puts object first and the record type last, so base
                // members come first.
                hierarchy.Insert(0, t);
            }

            var columns = new List<RecordSetDescriptor.Column>();
            foreach (Type t in hierarchy)
            {
                // DeclaredOnly keeps inherited members from being listed again under each
                // subclass.
                var members = t.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .Where(m => m is FieldInfo || m is PropertyInfo)
                    .OrderBy(m => m.MetadataToken);
                foreach (MemberInfo m in members)
                {
                    var a = m.GetCustomAttribute<ColumnDescriptorAttribute>();
                    if (a != null)
                    {
                        columns.Add(new RecordSetDescriptor.Column
                        {
                            Name = m.Name,
                            Renderer = a.Renderer,
                            IsVisible = a.IsVisible,
                            Justify = a.Justify,
                            IsHidden = a.IsHidden,
                            IsSortable = a.IsSortable,
                            Width = a.Width,
                            CellOffset = a.CellOffset,
                            Format = a.Format,
                            Hint = a.Hint,
                            HeaderStyle = a.HeaderStyle,
                        });
                    }
                }
            }

            // The name is that of the record type, not of the type passed in.
            return new RecordSetDescriptor { RecordType = recordtype.FullName, Columns = columns };
        }
    }
}
