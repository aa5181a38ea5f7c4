using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VideoCapture
{
  /// <summary>
  /// Drawing style of a RoundButton. AccentButton uses Accent; OutlineButton and the stop state use
  /// Outline.
  /// </summary>
  internal enum ButtonLook
  {
    Native,
    Accent,
    Outline,
    Soft
  }
}
