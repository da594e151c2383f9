// Stand-in for FvcLcpLib, the maker's mobile link library: only the interface the configurator
// calls. The link itself is handed in by the caller (Device.McFvc).
using System.Threading.Tasks;

namespace FvcLcpLib
{
    public interface IFVC
    {
        Task Disconnect();
    }
}
