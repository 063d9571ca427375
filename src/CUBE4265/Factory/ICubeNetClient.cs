using Common;

namespace CUBE4265.Factory
{
    /// <summary>
    /// The client of repositories reached over <c>crrp:</c>; no implementation is built in.
    /// </summary>
    [ObjectFactory]
    public interface ICubeNetClient : ICUBE4365Client
    {
    }
}
