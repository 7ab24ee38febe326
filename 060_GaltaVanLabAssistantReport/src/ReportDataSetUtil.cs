/*
 * Converts between DataSet entries and drawing values: coordinates, points, colors and pens.
 * Coordinate readers throw DataSetException when a key is missing, undefined or of another type.
 * Writers store coordinates as floats and colors as ARGB integers, which the readers accept back.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.UI;
using System.Drawing;

namespace GaltaVan.LabAssistant.Report{
	/// <summary>
	/// Utility functions to get from DataSet values into native values and back.
	/// </summary>
public class ReportDataSetUtil {
	  /// <summary>
	  /// An integer entry is taken as a twip count and converted through UnitUtil.fromTwip; a float
	  /// entry is returned as stored.
	  /// </summary>
	  public static double parseCoordinate(DataSet dataset, String key){
		Value data = dataset.getValue(key);
		
		if (data == null){
			throw new DataSetException("Could not find key \"" + key + "\"");
		}
		else if (data is IntegerValue){
			GaltaVan.Util.CInteger val = ((IntegerValue)data).Get();
			if (val == null){
				throw new DataSetException("Value \"" + key + "\" was undefined");
			}
			int twipValue = val.intValue();
			return UnitUtil.fromTwip(twipValue);
		}
		else if (data is ReadOnlyFloatValue){
			GaltaVan.Util.DoubleEx val = ((ReadOnlyFloatValue)data).Get();
			if (! val.Valid){
				throw new DataSetException("Value \"" + key + "\" was undefined");
			}
			else{
				return val.Value;
			}
		}
		else{
			throw new DataSetException("Value \"" + key + "\" was of incorrect type");
		}
	  }
	  
	  public static double parseWidth(DataSet dataset, String key){
		return parseCoordinate(dataset, key);
	}
	public static double parseLength(DataSet dataset, String key){
		return parseCoordinate(dataset, key);
	}


	public static GaltaVan.UI.PointD parsePoint(DataSet pointData){
		double x = parseCoordinate(pointData, "x");
		double y = parseCoordinate(pointData, "y");
		return new GaltaVan.UI.PointD(x, y);
	}

	
	/// <summary>
	/// Stores floats, so parsePoint reads them back through the float branch with no twip
	/// conversion.
	/// </summary>
	public static DataSet createPointData(GaltaVan.UI.PointD point){
		DataSet pointData = new DataSet("Point");
		pointData.setFloat("x", point.X);
		pointData.setFloat("y", point.Y);
		return pointData;
	}

	/// <summary>
	/// For integer colors, an undefined value gives Transparent, and 0 gives Transparent only when
	/// allowTransparent is set (otherwise 0 reads as opaque black). Any other value has its alpha
	/// byte forced to ff, so 0x00ff0000 reads as opaque red. A DataSet color is read from its r, g
	/// and b integers.
	/// </summary>
	public static Color parseColor(Value colorValue, bool allowTransparent) {
		if (colorValue is IntegerValue) {
	    IntegerValue data = (IntegerValue) colorValue;
	    GaltaVan.Util.CInteger val = data.Get();
	    if (val == null){
		return Color.Transparent;
	    }
	    else{
		int c = val.intValue();
		if (allowTransparent && c == 0){
		    return Color.Transparent;
		}
		c = c | unchecked((int)0xff000000);  // Force alpha to be 1.0
		return System.Drawing.Color.FromArgb(c);
	    }
		}
		else if (colorValue is DataSet) {
	    DataSet data = (DataSet) colorValue;
	    int r, g, b;
	    r = data.getInteger("r").intValue();
	    g = data.getInteger("g").intValue();
	    b = data.getInteger("b").intValue();
	    return System.Drawing.Color.FromArgb(r, g, b);
		}
		else {
	    throw new DataSetException("Color must be IntegerValue or DataSet");
		}

	}

/// <summary>
/// Transparent is stored as 0, which parseColor maps back to Transparent when allowTransparent is
/// set; other colors keep their alpha in ToArgb, but parseColor makes them opaque again when
/// reading.
/// </summary>
public static Value createColorData(Color color) {
	    if (color.Equals(Color.Transparent)) {
				return new IntegerValue(0);
	    } else {
		return new IntegerValue(color.ToArgb());
	    }
	}
	public static void setColorData(DataSet dataset, Color color, String path) {
	    if (color.Equals(Color.Transparent)) {
		dataset.setInteger(path, 0);
	    } else {
		dataset.setInteger(path, color.ToArgb());
	    }
	}

	public static GaltaVan.UI.PenInfo parsePen(DataSet penInfoData){
        float width = (float) parseWidth(penInfoData, "width");
        // parsePen passes true, so a stored 0 comes back as transparent.
        Color color = parseColor(penInfoData.getValue("color"), true);
        return new GaltaVan.UI.PenInfo(color, width);
	}
	
	/// <summary>
	/// Writes the width as a float and the color through createColorData under "color", the keys
	/// parsePen reads.
	/// </summary>
	public static DataSet createPenData(GaltaVan.UI.PenInfo penInfo){
	    DataSet pinfoData = new DataSet("PenInfo");
	    pinfoData.setFloat("width", penInfo.Width);
	    pinfoData.addValue(createColorData(penInfo.Color), "color");
	    return pinfoData;
	}	
}	
}
