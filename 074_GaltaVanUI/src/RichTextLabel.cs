using System;
using System.Drawing;

namespace GaltaVan.UI
{
	public class RichTextLabel : System.Windows.Forms.Control
	{
	}
}
