namespace DORLERIA.Changes
{
    public class ChangeRecord
    {
        public object Author;

        public DateTime? Incarnation;

        public DateTime? ChangeTime;
    }
}
