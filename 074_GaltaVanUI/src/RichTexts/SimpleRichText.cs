using System;
using System.Drawing;

namespace GaltaVan.UI.RichTexts
{
	public class SimpleRichText
	{
	}
}
