/*
 * Plain data holders for a game window target and for a titled game library folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace VelsaFen {
 sealed class GameTarget {public IntPtr Window;public string Path;public string Title;public string Identity;public Rectangle Bounds;}
 sealed class GameLibrary {public string Directory;public string Title;}
}
