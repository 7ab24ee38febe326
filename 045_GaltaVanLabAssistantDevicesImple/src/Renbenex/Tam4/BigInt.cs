/*
 * Represents signed decimal integers of any length as a sign flag plus one byte per decimal digit.
 * Digits are stored least significant first, with no zero digits at the most significant end, and
 * zero is an empty array that is never negative. The comparison, equality and division code depend
 * on this form. Addition and multiplication build their result in a per-thread 1000-byte scratch
 * array, then pass the trimmed length to MemUtilities.realloc for the stored digits. Division
 * works on its own most-significant-first copies and reverses the result back at the end.
 */
using DoubleUtilities = GaltaVan.Util.DoubleUtilities;
using MemUtilities = GaltaVan.Util.MemUtilities;
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4 {
	/// <summary>
	/// Arbitrary precision integer class.
	/// </summary>
	public struct BigInt {
		/// <summary>
		/// Scratch space shared by every call on the same thread; results of the long constructor,
		/// + and * must fit in its 1000 digits.
		/// </summary>
		[ThreadStatic]
		static byte[] tmpDigitArray = null;
		/// <summary>
		/// Stands in for the null digit array of a default-constructed struct, so that value reads
		/// as zero.
		/// </summary>
		static readonly byte[] zeroDigits=new byte[0];

		private bool negative;
		private byte[] digits;

		/// <summary>
		/// Creates a new BigInt from a number.
		/// </summary>
		public BigInt(long val) {
			negative=false;
			if (val<0) {
				negative=true;
				val=-val;
			}

			byte[] helper=GetTmpArray();

			int used=0;
			while (val!=0) {
				long digit=val%10;
				helper[used++]=(byte)digit;
				val/=10;
			}
			digits=new byte[used];
			for (int i=0;i<used;i++) digits[i]=helper[i];
		}

		/// <summary>Creates a new BigInt from a big array of bytes.</summary>
		internal BigInt(bool negative, byte[] digits) {
			this.negative=negative;
			this.digits=digits;
			if (digits.Length==0) this.negative=false;
		}

		#region Private methods
		private static byte[] GetTmpArray() {
			if (tmpDigitArray==null) tmpDigitArray=new byte[1000];
			return tmpDigitArray;
		}
		#endregion

		#region Properties
		internal byte[] Digits { get { 
			if (digits==null) return zeroDigits;
			return digits;
		}}
		public bool IsNegative { get{ return negative; }}
		public bool IsPositive { get{ return !negative; }}
		public BigInt Negated { get{ return new BigInt(!negative, Digits); }}
		public BigInt Absolute { get{ return new BigInt(false, Digits); }}
		#endregion

		#region Conversion methods
		/// <summary>
		/// Rebuilds the value from the most significant digit down, for example {5,0,3} gives 3,
		/// 30, 305. Each step is computed in long, and a value that no longer fits in int throws
		/// OverflowException.
		/// </summary>
		public int ToInteger() {
			int integer=0;
			int digit=Digits.Length;
			while (--digit>=0) {
				long temp=integer*10L+digits[digit];
				integer=(int)temp;
				if (integer!=temp) throw new System.OverflowException();
			}
			if (negative) return -integer;
			return integer;
		}

		#endregion

		#region Comparison operators

		/// <summary>
		/// When the signs differ, op1 is larger exactly when op2 is negative. With equal signs, the
		/// longer magnitude wins, which relies on there being no zero digits at the top. Otherwise
		/// digits are compared from the top. For negative values each outcome is inverted, and
		/// equal values give false.
		/// </summary>
		public static bool operator >(BigInt op1, BigInt op2) {
			if (op2.IsNegative!=op1.IsNegative) return op2.IsNegative;
			bool positive=op1.IsPositive;

			byte[] digits1=op1.Digits;
			byte[] digits2=op2.Digits;

			if (digits1.Length > digits2.Length) return positive;
			if (digits1.Length < digits2.Length) return !positive;

			int idx=digits1.Length;
			while (--idx >= 0) {
				int diff=digits1[idx]-digits2[idx];
				if (diff>0) return positive;
				if (diff<0) return !positive;
			}
			return false;
		}
		/// <summary>
		/// Mirror image of &gt;, with each outcome reversed; equal values also give false here.
		/// </summary>
		public static bool operator <(BigInt op1, BigInt op2) {
			if (op2.IsNegative!=op1.IsNegative) return !op2.IsNegative;
			bool positive=op1.IsPositive;

			byte[] digits1=op1.Digits;
			byte[] digits2=op2.Digits;

			if (digits1.Length > digits2.Length) return !positive;
			if (digits1.Length < digits2.Length) return positive;

			int idx=digits1.Length;
			while (--idx >= 0) {
				int diff=digits1[idx]-digits2[idx];
				if (diff>0) return !positive;
				if (diff<0) return positive;
			}
			return false;
		}

		/// <summary>
		/// Correct only because zero has a single sign and no value carries zero digits at the top.
		/// </summary>
		public static bool operator ==(BigInt op1, BigInt op2) {
			if (op2.IsNegative!=op1.IsNegative) return false;
			byte[] digits1=op1.Digits;
			byte[] digits2=op2.Digits;
			if (digits1.Length != digits2.Length) return false;
			for (int idx=0;idx<digits1.Length;idx++) {
				if (digits1[idx]!=digits2[idx]) return false;
			}
			return true;
		}
		public static bool operator !=(BigInt op1, BigInt op2) {
			return !(op1==op2);
		}

		public override bool Equals(object cmp) {
			if (cmp==null || cmp.GetType() != GetType()) return false;
			BigInt other=(BigInt)cmp;
			return this==other;
		}

		/// <summary>
		/// Ignores the sign, so a value and its negation share a hash; this still agrees with ==.
		/// </summary>
		public override int GetHashCode() {
			if (digits==null) return 0;
			
			int val=0;
			int idx=digits.Length;
			while (--idx >= 0) {
				val*=10;
				val+=digits[idx];
			}
			return val.GetHashCode();
		}
		#endregion

		#region Plus/Minus operators

		/// <summary>
		/// When the signs differ, the magnitudes are subtracted. The larger magnitude is moved to
		/// op1 and the sign flipped, so the final borrow is always absorbed. For example 3 + (-5)
		/// swaps to 5 - 3 and flips the sign, giving -2. Equal magnitudes with opposite signs give
		/// an empty array, which the constructor makes a positive zero.
		/// </summary>
		public static BigInt operator +(BigInt op1, BigInt op2) {
			bool subtract=op1.negative != op2.negative;

			bool negative=op1.negative;
			if (subtract && op2.Absolute>op1.Absolute) {
				negative=!negative;
				// Switch op1 and op2
				BigInt tmp=op1;
				op1=op2;
				op2=tmp;
			}
			byte[] digits1=op1.Digits;
			byte[] digits2=op2.Digits;

			byte[] digits=GetTmpArray();

			// Extra room to allow a possible carry
			int size=System.Math.Max(digits1.Length,digits2.Length)+2;
			int carry=0;
			for (int idx=0;idx<size;idx++) {
				int val=carry;
				carry=0;

				if (idx<digits1.Length) val+=digits1[idx];
				if (subtract) {
					if (idx<digits2.Length) val-=digits2[idx];
					if (val<0) {
						val+=10;
						carry=-1;
					}
				} else {
					if (idx<digits2.Length) val+=digits2[idx];
					if (val>=10) {
						val-=10;
						carry=1;
					}
				}
				digits[idx]=(byte)val;
			}
			// Crop the size to the actual size
			int cropsize=size;
			while (cropsize>0 && digits[cropsize-1]==0) cropsize--;

			byte[] newDigits=MemUtilities.realloc(digits, cropsize);
			return new BigInt(negative, newDigits);
		}

		public static BigInt operator -(BigInt op1, BigInt op2) {
			return op1 + op2.Negated;
		}
		#endregion

		#region Multiplecation operator

		/// <summary>
		/// Schoolbook multiplication, with the shorter operand in the outer loop. Each partial
		/// product is added into the scratch array at offset idx1. The inner loop continues past
		/// the end of digits1 until the carry is spent, and len1+len2 digits always hold the
		/// product. The sign is negative when exactly one operand is negative.
		/// </summary>
		public static BigInt operator *(BigInt op1, BigInt op2) {
			if (op2.Digits.Length>op1.Digits.Length) {
				BigInt tmp=op1;
				op1=op2;
				op2=tmp;
			}
			byte[] digits1=op1.Digits;
			byte[] digits2=op2.Digits;

			byte[] digits=GetTmpArray();

			// Make room for all results
			int size=digits1.Length+digits2.Length;
			for (int idx=0;idx<size;idx++) digits[idx]=0;

			for (int idx1=0;idx1<digits2.Length;idx1++) {
				int val2=digits2[idx1];

				int carry=0;
				for (int idx=0;idx<digits1.Length || carry!=0;idx++) {
					int temp=carry+digits[idx1+idx];
					if (idx<digits1.Length)
						temp+=digits1[idx]*val2;
					carry=0;
					if (temp>=10) {
						carry=temp/10;
						temp-=10*carry;
					}
					digits[idx1+idx]=(byte)temp;
				}
			}

			// Crop the size to the actual size
			int cropsize=size;
			while (cropsize>0 && digits[cropsize-1]==0) cropsize--;
			bool negative=op1.IsNegative != op2.IsNegative;
			byte[] newDigits=MemUtilities.realloc(digits, cropsize);
			return new BigInt(negative, newDigits);
		}
		#endregion

		#region Division operator

		/// <summary>
		/// Pairs the quotient and remainder from a single long division.
		/// </summary>
		private struct Division {
			internal BigInt val;
			internal BigInt remainder;
			internal Division(BigInt val, BigInt remainder) {
				this.val=val;
				this.remainder=remainder;
			}
		}

		/// <summary>
		/// Skips zeros at the front of a most-significant-first array, then reverses the rest into
		/// the stored least-significant-first order.
		/// </summary>
		private static BigInt RemoveHeaderZeroesAndReverse(byte[] array, int numDigits, bool negative) {
			int idx=0;
			while (idx<numDigits && array[idx]==0) idx++;
			byte[] newArray=new byte[numDigits-idx];
			for (int i=0;i<newArray.Length;i++)
				newArray[i]=array[numDigits-i-1];
			return new BigInt(negative, newArray);
		}
		
		/// <summary>
		/// Truncating division: the quotient is negative when exactly one operand is, and the
		/// remainder takes the dividend's sign. If the divisor is larger than the dividend, the
		/// quotient is 0 and the dividend is the remainder.
		/// </summary>
		private static Division PerformDivision(BigInt op1, BigInt op2) {
			if (op2.Digits.Length==0) throw new System.DivideByZeroException();
			bool negative1=false;
			bool rem1Negative=op1.IsNegative;
			if (rem1Negative) {
				op1=op1.Negated;
				negative1=!negative1;
			}
			if (op2.IsNegative) {
				op2=op2.Negated;
				negative1=!negative1;
			}
			if (op2 > op1) {
				BigInt rem=rem1Negative ? op1.Negated : op1;
				return new Division(0, rem);
			}
			byte[] digits1=op1.Digits;
			byte[] digits2=op2.Digits;

			// Copy bytes to start with the largest digit first
			byte[] rem1=new byte[digits1.Length];
			for (int i=0;i<digits1.Length;i++)
				rem1[i]=digits1[digits1.Length-1-i];
			// The divisor copy starts with an extra zero, which lines up with rem1[i-1] during
			// subtraction and catches the borrow from the digit above the window.
			byte[] rem2=new byte[digits2.Length+1];
			for (int i=0;i<digits2.Length;i++)
				rem2[i+1]=digits2[digits2.Length-1-i];

			// For each quotient position i, the divisor is subtracted repeatedly from the window
			// ending at rem1[i+len2-1], counting the subtractions. For 73/2, position 0 takes 7
			// down to 1 (digit 3). Position 1 then works on 13 and takes it down to 1 (digit 6),
			// giving 36 remainder 1.
			int nDigits=digits1.Length+1-digits2.Length;
			byte[] retDigits=new byte[nDigits];
			for (int i=0;i<nDigits;i++) {
				int mult=0;
				while (true) {
					bool larger=true;
					// A nonzero digit just above the window means the window already exceeds the
					// divisor, so the digit comparison is skipped.
					if (i==0 || rem1[i-1]==0)
					for (int i2=0;i2<digits2.Length;i2++) {
						int diff=rem1[i+i2]-rem2[i2+1];
						if (diff>0) break;
						else if (diff<0) {
							larger=false;
							break;
						}
					}
					if (!larger) {// rem2 is larger, i.e. subtraction will be negative, can't remove more
						retDigits[i]=(byte)mult;
						break;
					}
					mult++;
					// rem1-=rem2 (offset to i and keep the factor of 10)
					int carry=0;
					for (int i2=rem2.Length;--i2>=0;) {
						int diff=carry;
						diff-=rem2[i2];
						int rem1idx=i+i2-1;
						if (rem1idx>=0) diff+=rem1[rem1idx];
						carry=0;
						if (diff<0) {
							diff+=10;
							carry=-1;
						}
						if (rem1idx>=0) rem1[rem1idx]=(byte)diff;
					} // for (int i2=rem2.Length;--i2>=0;) {
				} // while (true) {
			}
			BigInt quotient=RemoveHeaderZeroesAndReverse(retDigits, retDigits.Length, negative1);
			BigInt remainder=RemoveHeaderZeroesAndReverse(rem1, rem1.Length, rem1Negative);
			return new Division(quotient, remainder);
		}
		/// <summary>
		/// Each of / and % runs the whole division and keeps one half of the result.
		/// </summary>
		public static BigInt operator /(BigInt op1, BigInt op2) {
			return PerformDivision(op1, op2).val;
		}
		public static BigInt operator %(BigInt op1, BigInt op2) {
			return PerformDivision(op1, op2).remainder;
		}

		#endregion

		#region Conversion operators
		/// <summary>Implicit conversion from Int64.</summary>
		public static implicit operator BigInt(long value) {
			return new BigInt(value);
		}
		/// <summary>Implicit conversion from Int32.</summary>
		public static implicit operator BigInt(int value) {
			return new BigInt(value);
		}
		#endregion
	} // struct BigInt
} //namespace
