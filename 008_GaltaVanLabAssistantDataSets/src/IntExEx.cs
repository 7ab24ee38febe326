/*
 * Wraps an IntEx with a valid flag so that a value can be undefined, which is what the default
 * struct is. Reading Value, or converting to IntEx, while the value is invalid throws
 * InvalidOperationException. Setting Value or converting from IntEx makes the value valid. Two
 * undefined values compare equal whatever they store, and defined values compare by their IntEx.
 */
using System;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.DataSets
{
	[Serializable]
	public struct IntExEx
	{
		private IntEx val;
		private bool valid;
		
		public static IntExEx Undefined { get { return new IntExEx(); } }
		
		public IntExEx(int val)
		{
			this.val = (IntEx)val;
			valid = true;
		}
		
		public IntExEx(IntEx src)
		{
			this.val = src;
			valid = true;
		}
		
		public IntExEx(IntExEx src)
		{
			this.val = src.val;
			this.valid = src.valid;
		}
		
		public IntEx Value { 
			get {
				if (valid)
					return val;
				throw new InvalidOperationException("Cannot get Value from an uninitialized IntExEx");
			}
			
			set {
				val = value;
				valid = true;
			}
		}
		
		public bool Valid { 
			get {
				return valid;
			}
		}
		
		public void Invalidate()
		{
			valid = false;
			val = IntEx.Undefined;
		}
		
		
		public static implicit operator IntEx(IntExEx val)
		{
			return val.Value;
		}
		
		public static implicit operator IntExEx(IntEx val)
		{
			return new IntExEx(val);
		}
		
		public static bool operator !=(IntExEx val1, IntExEx val2)
		{
			if (val1.valid != val2.valid)
				return true;
			
			return val1.valid && val1.val != val2.val;
		}

		public static bool operator ==(IntExEx val1, IntExEx val2)
		{
			if (val1.Valid != val2.Valid)
				return false;
			
			return !val1.Valid || val1.val == val2.val;
		}
		
		public override bool Equals(object other)
		{
			// The exact-type check comes before the cast, so a boxed IntEx is never equal here
			// even though an implicit conversion exists.
			return other != null && other.GetType() == this.GetType() && this == (IntExEx)other;
		}
		
		public override int GetHashCode() 
		{
			return val.GetHashCode();
		}
	}
}
