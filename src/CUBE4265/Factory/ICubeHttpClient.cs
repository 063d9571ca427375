using Common;

namespace CUBE4265.Factory
{
    /// <summary>
    /// The client of repositories reached over http and https.
    /// </summary>
    [ObjectFactory]
    public interface ICubeHttpClient : ICUBE4365Client
    {
    }
}
