namespace DORLERIA.Publications
{
    /// <summary>
    /// The users a publication is shared with, each in a role.
    /// </summary>
    public class SharingGroup
    {
        public List<SharingParticipant> Participants = new List<SharingParticipant>();

        public SharingGroup WithParticipants(IEnumerable<SharingParticipant> participants)
        {
            Participants.AddRange(participants);
            return this;
        }

        public SharingGroup WithGroup(SharingGroup group)
        {
            return WithParticipants(group.Participants);
        }
    }
}
