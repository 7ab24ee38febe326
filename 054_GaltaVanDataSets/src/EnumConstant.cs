/*
 * Pairs an integer constant with its string and gives the pair value equality. Two instances are
 * equal only if both are exactly EnumConstant, have the same constant and have equal strings. The
 * hash is the constant plus the string's hash, or plus 0 for a null string.
 */
using System;
namespace GaltaVan.DataSets
{
	/// <summary> Encapsulates a enum constant.
	/// </summary>
	public class EnumConstant
	{
		internal int constant;
		internal System.String str;
		
		public EnumConstant(int constant, System.String str)
		{
			this.constant = constant;
			this.str = str;
		}
		
		public int getConstant()
		{
			return constant;
		}
		
		public System.String getString()
		{
			return str;
		}
		
		public override int GetHashCode()
		{
			return constant + ((str != null)?(str.GetHashCode()):(0));
		}
		
		public override bool Equals(object comparand)
		{
			if (comparand == null)
				return false;
			if (comparand.GetType() != typeof(EnumConstant))
				return false;
			EnumConstant enumConstant = (EnumConstant) comparand;
			
			if (this.constant != enumConstant.constant)
				return false;
			
			if (!GaltaVan.Util.StringUtilities.Equals(this.str, enumConstant.str))
				return false;
			
			return true;
		}
	}
}
