using System;
using GaltaVan.Util;

namespace GaltaVan.UI
{
	/// <summary>
	/// Gives the formats and sizes of a grid matrix's cells, and tells its format listeners when
	/// they change.
	/// </summary>
	public interface IGridFormatProvider
	{
		/// <summary>The grid's defaults, which the cell formats start from.</summary>
		void setDefaultFormatProvider(IDefaultGridPropertiesProvider provider);
		ICellFormat cellFormatAt(int x, int y);
		/// <summary>The format of the cell while it is edited.</summary>
		ICellFormat cellEditFormatAt(int x, int y);
		float columnWidthAt(int x);
		float rowHeightAt(int y);
		void AddFormatListener(IEventListener listener);
		void RemoveFormatListener(IEventListener listener);
	}
}
