// Stand-in for the host program's plug-in contract, which can't be had here:
// the members that ELDERA implements and a host calls.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ISXDESInterface
{
    public interface ISXDES
    {
        String Id { get; }
        String Name { get; }
        String Version { get; }
        Image Icon { get; }
        void Init();
        Panel Panel { get; set; }
        void Encry(String arg);
        void Dencry(String arg);
    }
}
