/*
 * Describes one graphics adapter: its identifier, name, vendor number and a vendor test.
 */
namespace TorlaVo
{
    public class GpuAdapterInfo
    {
        public string Luid = "";
        public string Name = "";
        public uint VendorId;
        public bool IsNvidia { get { return VendorId == 0x10DE; } }
    }
}
