// Stand-in for the owner program, or for a game: a plain window titled with its exe name. Placed
// as TriggerPulse.exe beside the state file it is the owner; as game.exe under
// steamapps/common/SomeGame/ it is a game. It is no part of the product.
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class StandIn {
    [System.STAThread] private static void Main(){ Application.Run(new Form{Text=Path.GetFileName(Application.ExecutablePath),ClientSize=new Size(800,600),StartPosition=FormStartPosition.Manual,Location=new Point(100,100)}); }
}
