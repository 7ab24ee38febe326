using System;
using System.Collections.Generic;

namespace GaltaVan.Util
{
	/// <summary>
	/// A growable vector of ints.
	/// </summary>
	[Serializable]
	public class IntVector : List<int>
	{
	}
}
