namespace CFS.Commands.Workspace
{
    /// <summary>
    /// The actions a result offers, in menu order.
    /// </summary>
    public class ActionMenuCommandList
    {
        public List<ActionCommandDescriptor> Items = new List<ActionCommandDescriptor>();

        public ActionMenuCommandList WithItem(ActionCommandDescriptor item)
        {
            Items.Add(item);
            return this;
        }
    }
}
