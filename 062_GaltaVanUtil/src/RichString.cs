using System;
using System.Drawing;

namespace GaltaVan.Util
{
	public class RichString
	{
	}
}
