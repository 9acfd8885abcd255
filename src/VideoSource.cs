/*
 * Byte-sized video source selector: Auto is 0, then DM, HDMI, VGA, None.
 */
using Crestron.Net.Socket;
using Crestron.Net.Utils;
using System.Windows.Forms;

enum VideoSource : byte
{
    Auto = 0, DM, HDMI, VGA, None
}
