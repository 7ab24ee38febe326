using System;
using System.Drawing;

namespace GaltaVan.UI
{
	public class RichText
	{
	}
}
