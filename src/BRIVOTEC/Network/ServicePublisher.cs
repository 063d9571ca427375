namespace BRIVOTEC.Network
{
    /// <summary>
    /// Publishes a service node's address under a service name, so clients find it by lookup.
    /// </summary>
    public class ServicePublisher : IDisposable
    {
        private readonly AuthenticatedService _node;

        private readonly string _name;

        private bool _started;

        public ServicePublisher(AuthenticatedService node, string name)
        {
            _node = node ?? throw new ArgumentNullException(nameof(node));
            _name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public void Start()
        {
            _node.Adapter.Publish(_name, _node.ServiceAddress);
            _started = true;
        }

        public void Dispose()
        {
            _started = false;
        }
    }
}
