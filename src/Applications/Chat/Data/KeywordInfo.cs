/*
 * Describes one keyword: its text, implicit and case-sensitive flags shown as checkboxes, and an
 * actions toolstrip column.
 */
using Applications.Chat.Data.Abstract;
using Common;

namespace Applications.Chat.Data;

public class KeywordInfo
{
	[ColumnDescriptor("actions-toolstrip",true,HeaderStyle ="header",Width ="20px",CellOffset = -8)]
	public List<object> Actions;
	[ColumnDescriptor("keyword",true)]
	public string Text;
	[ColumnDescriptor("checkbox")]
	public bool IsImplicit;
	[ColumnDescriptor("checkbox")]
	public bool IsCaseSensitive;
}
