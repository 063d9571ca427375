/*
 * Attribute carrying one name string that only its constructor sets.
 */
namespace SQL2DB.Attributes
{
    public class VmCNameAttribute : Attribute
    {
        public string CName { get; private set; }

        public VmCNameAttribute(string cname)
        {
            CName = cname;
        }
    }
}
