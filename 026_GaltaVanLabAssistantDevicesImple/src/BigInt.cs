using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
  /// <summary>
  /// Very simple arbitrary size integer that supports
  /// an arbitrary number of decimal digits. Can be used
  /// as both a ref object and a value.
  /// </summary>
  public struct BigInt
  {
    /// <summary>
    /// Used when performing operations on BigInts
    /// that need temporary storage. Stored in Thread-Local storage
    /// meaning that this actually works if you use it
    /// from multiple threads.
    /// </summary>
    [ThreadStatic]
    static byte[] tmpDigitArray;

    /// <summary>
    /// Interface for getting a temporary array
    /// that can be used and expanded as necessary.
    /// </summary>
    /// <returns>A temp array for the current thread</returns>
    static byte[] GetTmpArray()
    {
      // The buffer is shared by every BigInt operation on this thread, so a result must be copied
      // out before the next operation reuses it.
      if (tmpDigitArray == null)
        tmpDigitArray = new byte[10 * 100];
      return tmpDigitArray;
    }

    // Indicates if the BigInt is negative.
    bool negative;
    
    // an array of decimal digits in reverse order.
    byte[] digits;
    /// <summary>
    /// Constructor from long value
    /// </summary>
    /// <param name="val">value to convert from</param>
    public BigInt(long val)
    {
      negative = false;

      if (val < 0)
      {
        negative = true;
        // Negating long.MinValue leaves it negative, so the digit loop below would see negative
        // remainders for that one value.
        val = -val;
      }
        
      // utilize the tmp array to initialize. Long should 
      // never be more than 100 digits long.
      byte[] tmp = GetTmpArray();

      int x = 0;
      // Digits are stored least significant first, so 1203 becomes {3,0,2,1}; zero produces an
      // empty array.
      for (;val != 0;val /= 10)
      {
        long digit = val % 10;
        tmp[x++] = (byte)digit;
      }

      // resize so it fits exactly.
      digits = new byte[x];
      for (int i = 0;i < x;i++)
        digits[i] = tmp[i];
    }

    static readonly byte[] zeroDigits = new byte[0];

    internal BigInt(bool negative, byte[] digits)
    {
      this.negative = negative;
      this.digits = digits;
      
      // An empty digit array means zero, and zero is forced positive so that -0 and 0 compare
      // equal.
      if (digits.Length == 0)
        this.negative = false;
    }
    /// <summary>
    /// Internal accessor for retrieving the digits array
    /// of this BigInt. If internal array is null it 
    /// returns an empty array.
    /// </summary>
    /// <returns>The array of digits in this BigInt</returns>
    internal byte[] Digits
    {
      get 
      {
        // A default(BigInt) has a null array and is treated as zero through this accessor.
        if (digits == null)
          return zeroDigits;

        return digits;
      }
    }

    /// <summary>
    /// Returns true if the BigInt is negative
    /// </summary>
    public bool IsNegative
    {
      get 
      {
        return negative;
      }
    }

    /// <summary>
    /// Returns true if the BigInt is positive
    /// </summary>
    public bool IsPositive
    {
      get 
      {
        return !negative;
      }
    }

    /// <summary>
    /// Returns -this. In other words the negated value
    /// of this BigInt.
    /// </summary>
    public BigInt Negated
    {
      get 
      {
        // The digit array is shared, not copied, with the negated value; digit arrays must never
        // be modified after construction.
        return new BigInt(!negative, Digits);
      }
    }

    /// <summary>
    /// Returns the absolute of this bigint. In other words
    /// the abs value of it. 
    /// </summary>
    public BigInt Absolute
    {
      get 
      {
        return new BigInt(false, Digits);
      }
    }

    /// <summary>
    /// Converts from BigInt to Integer. If integer overflow occurs
    /// an OverflowException is thrown.
    /// </summary>
    /// <returns>The Integer representation of this BigInt</returns>
    public int ToInteger()
    {
      int tmpVal = 0;
      
      // create the int without allowing overflow
      for (int i = Digits.Length;--i >= 0;)
      {
        // The running value is built in a long so that a step past int range can be detected by
        // the narrowing check below.
        long tmp = tmpVal * 10L + digits[i];

        tmpVal = (int)tmp;
        if (tmpVal != tmp)
          throw new OverflowException();
      }

      // A magnitude of 2147483648 overflows above, so int.MinValue cannot be produced here.
      if (negative)
        return -tmpVal;
      else
        return tmpVal;
    }

    #region OPERATORS

    /// <summary>
    /// Greater than operator
    /// </summary>
    /// <param name="op1">left first operand</param>
    /// <param name="op2">right hand operand</param>
    /// <returns>true if op1 is greater than op2</returns>
    public static bool operator >(BigInt op1, BigInt op2)
    {
      // shortcut the check when possible.
      if (op2.IsNegative != op1.IsNegative)
        return op2.IsNegative;

      // store the positiveness of the operands.
      bool positive = op1.IsPositive;

      // get the digits of op1
      byte[] leftDigits = op1.Digits;

      // get the diigits of op2
      byte[] rightDigits = op2.Digits;
      
      // is op1 greater than op2?
      if (leftDigits.Length > rightDigits.Length)
        return positive;
      // is op2 greater than op1?
      else if (leftDigits.Length < rightDigits.Length)
        return !positive;
      else
      {
        // both ops have the same number of digits.
        // therefore iterate through the ops from MSD
        // to LSD comparing each digit.
        for (int i = leftDigits.Length;--i >= 0;)
        {
          int tmp = leftDigits[i] - rightDigits[i];
			 if (tmp > 0) //left hand side is BIGGER!
				 return positive;
			 else if (tmp < 0) //right hand side BIGGER!
				 return !positive;

          // otherwise we continue!
        }
      }
      
      // Equal values are not greater, so ties fall through to false.
      return false;
    }

    /// <summary>
    /// Less than operator for BigInts. 
    /// </summary>
    /// <param name="op1">left first operand</param>
    /// <param name="op2">right hand operand</param>
    /// <returns>true if op1 is less than op2</returns>
    public static bool operator <(BigInt op1, BigInt op2)
    {
      // shortcut the check when possible.
      if (op2.IsNegative != op1.IsNegative)
        return !op2.IsNegative;

      // store the positiveness of the operands.
      bool positive = op1.IsPositive;

      // get the digits of op1
      byte[] leftDigits = op1.Digits;

      // get the digits of op2
      byte[] rightDigits = op2.Digits;

      // return false if op1 has more digits that op2
      if (leftDigits.Length > rightDigits.Length)
        return !positive;
      // return true if op1 has less digits than op2
      else if (leftDigits.Length < rightDigits.Length)
        return positive;
      else
      {
        // iterate through the digits comparing each.
        for (int i = leftDigits.Length;--i >= 0;)
        {
			  int tmp = leftDigits[i] - rightDigits[i];
			  if (tmp > 0) //left hand side is BIGGER!
				  return !positive;
			  else if (tmp < 0) //right hand side BIGGER!
				  return positive;
        }
      }
      // return false since they're equal
      return false;
    }

    /// <summary>
    /// Equality operator
    /// </summary>
    /// <param name="op1">left hand operand</param>
    /// <param name="op2">right hand operand</param>
    /// <returns>true if op1 == op2</returns>
    public static bool operator ==(BigInt op1, BigInt op2)
    {
      // Signs are compared first; this relies on zero always having a positive sign.
      if (op2.IsNegative != op1.IsNegative)
        return false;

      // get the digits of op1
      byte[] leftDigits = op1.Digits;

      // get the digits of op2
      byte[] rightDigits = op2.Digits;

      // Digit arrays carry no leading zeros, so different lengths mean different values.
      if (leftDigits.Length != rightDigits.Length)
        return false;
      else
      {
        // iterate through the digits to see if there
        // are any mismatches.
        for (int i = 0; i < leftDigits.Length; i++)
        {
          if (leftDigits[i] != rightDigits[i])
            return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Non-Equality operator
    /// </summary>
    /// <param name="op1">left hand operand</param>
    /// <param name="op2">right hand operand</param>
    /// <returns>true if op1 != op2</returns>
    public static bool operator !=(BigInt op1, BigInt op2)
    {
      return !(op1 == op2);
    }

    /// <summary>
    /// Override of Equals. Returns equality result.
    /// </summary>
    /// <param name="cmp">right hand value to compare with</param>
    /// <returns>true if they are equal</returns>
    public override bool Equals(object cmp)
    {
      // Verify that the types are equal
      if (cmp.GetType() != this.GetType())
        return false;

      BigInt val = (BigInt)cmp;
      return this == val;
    }

    /// <summary>
    /// Override of GetHashCode. Returns an appropriate hashcode
    /// for this object.
    /// </summary>
    /// <returns>a hashcode for the object</returns>
    public override int GetHashCode()
    {
      int val = 0;
      // Only the magnitude is hashed, so x and -x share a hash code; the int may wrap for long
      // values, which only affects distribution.
      byte[] digits = this.digits;

      if (digits == null)
        return 0;

      for (int i = digits.Length;--i >= 0;)
      {
        val *= 10;
        val += digits[i];
      }

      return val.GetHashCode();
    }

    /// <summary>
    /// Add together two BigInts using the addition operator.
    /// </summary>
    /// <param name="op1">left hand operand</param>
    /// <param name="op2">right hand operand</param>
    /// <returns>the addition of both operands</returns>
    public static BigInt operator +(BigInt op1, BigInt op2)
    {
      // compute whether the answer should be negative or not.
      // We complement whether we should be adding or subtracting
      // since we have differing signs.
      bool subtract = op1.negative != op2.negative;
      // Without a swap the sign of op1 wins; with unlike signs and a larger op2, the sign flips
      // and op2 becomes the minuend.
      bool computedNegativity = op1.negative;

      // swap operands to do the smaller digit from the larger one.
      // We need to do this so that we can have the negitive sign on the 
      // outside again. We make sure the op1 (left operand) is always
      // positive. 
      if (subtract && (op2.Absolute > op1.Absolute)) 
      {
        computedNegativity = !computedNegativity;

        BigInt tmp = op1;
        op1 = op2;
        op2 = tmp;
      }
      
      // extract the digits.
      byte[] leftDigits = op1.Digits;
      byte[] rightDigits = op2.Digits;
      byte[] result = GetTmpArray();

      // Two extra positions give room for a final carry; in subtraction the larger magnitude is on
      // the left, so no borrow is left over.
      int maxDigits = Math.Max(leftDigits.Length,rightDigits.Length) + 2;

      int carry = 0;
      int x;
      int i;
      for (i = 0;i < maxDigits;i++)
      {
        x = carry;
        carry = 0;

        if (i < leftDigits.Length)
          x += leftDigits[i];
        
        // perform subtraction
        if (subtract) 
        {
          if (i < rightDigits.Length)
            x -= rightDigits[i];

          // do we need to carry?
          if (x < 0) 
          {
            x += 10;
            carry = -1;
          }
        }
        // perform addition
        else
        {
          if (i < rightDigits.Length)
            x += rightDigits[i];
        
          // Do we need to carry?
          if (x >= 10)
          {
            x -= 10;
            carry = 1;
          }
        }
        result[i] = (byte)x;
      }

      // Compute the number of digits to allocate
      int total;
      // Trailing (most significant) zeros are trimmed; a zero sum ends with total 0 and an empty
      // array.
      for (total = maxDigits; total > 0 && result[total-1] == 0; total--);
        
      // Create a byte array of exact size and return a new BigInt.
      byte[] outputDigits = MemUtilities.realloc(result,total);
      // The result is copied out of the shared temp array before it is returned, since the next
      // operation overwrites it.
      return new BigInt(computedNegativity,outputDigits);
    }

	 /// <summary>
	 /// The subtraction operator for BigInts.
	 /// </summary>
	 /// <param name="op1">left hand operand</param>
	 /// <param name="op2">right hand operand</param>
	 /// <returns>the subtraction of op1 - op2</returns>
	 public static BigInt operator -(BigInt op1, BigInt op2)
	 {
	 	return op1 + op2.Negated;
	 }

    /// <summary>
    /// The multiplication operator for BigInts.
    /// </summary>
    /// <param name="op1">left hand operand</param>
    /// <param name="op2">right hand operand</param>
    /// <returns>op1 multiplied op2</returns>
    public static BigInt operator *(BigInt op1, BigInt op2)
    {
	  //perform quadratic multiplication
      if (op2.Digits.Length > op1.Digits.Length)
      {
        BigInt tmp = op1;
        op1 = op2;
        op2 = tmp;
      }

      byte[] leftDigits = op1.Digits;
      byte[] rightDigits = op2.Digits;
      
      // use temp array to initialize result
      // The result is simply the addition of each 
      // (left)multiplicand*multiplier (right)
      byte[] result = GetTmpArray(); 
      // A product of m and n digits has at most m + n digits, e.g. 99 * 999 = 98901 has five.
      int resultLength = leftDigits.Length + rightDigits.Length;

      // zero the result first.
      int i;
      for (i = 0;i < resultLength;i++)
        result[i] = 0;
      
      int rightIndex;
      int leftIndex;
      for (rightIndex = 0;rightIndex < rightDigits.Length;rightIndex++)
      {
        int rightVal = rightDigits[rightIndex];
        int carry = 0;
        // The loop continues past the last left digit until the carry is fully written into higher
        // positions.
        for (leftIndex = 0;leftIndex < leftDigits.Length || carry != 0;leftIndex++)
        {
          int tmp = carry + result[rightIndex + leftIndex];

          // multiply each left digit with the right digit value
          if (leftIndex < leftDigits.Length)
            tmp += leftDigits[leftIndex] * rightVal;
          
          carry = 0;
          if (tmp >= 10)
          {
            carry = tmp / 10;
            tmp = tmp - (10 * carry);
          }
          result[rightIndex + leftIndex] = (byte)tmp;
        }
      }
      
      // Compute the number of digits to allocate
      int total;
      for (total = resultLength; total > 0 && result[total-1] == 0; total--);
        
      // Create a byte array of exact size and return a new BigInt.
      bool computedNegativity = op1.IsNegative != op2.IsNegative;
      // The sign is set even for a zero product, but the constructor clears it when no digits
      // remain.
      byte[] outputDigits = MemUtilities.realloc(result,total);
      return new BigInt(computedNegativity,outputDigits);
    }

    

	 /// <summary>
	 /// Remove any leading zeroes from the output of PerformDivision()
	 /// also this method has to fix ordering. 
	 /// </summary>
	 /// <param name="array">the array of digits in 'almost' reverse order</param>
	 /// <param name="numDigits">the size of the output array</param>
	 /// <param name="isNegative">whether the resulting BigInt is negative or not</param>
	 /// <returns>a finalized BigInt with the right sign, and digit order</returns>
	 private static BigInt RemoveHeaderZeroesAndReverse(byte[] array, int numDigits, bool isNegative) 
	 { 
		 //first figure out the number of leading zeroes.
		 int p = 0;
		 while(p < numDigits && array[p] == 0) p++; 
		 
		 //reconstruct the correct size of the array
		 byte[] array2 = new byte[numDigits - p];
		 
		 //copy the values into the array, but fix the order while we're doing it.
		 for(int i = 0; i < array2.Length; i++) 
			 array2[i] = array[numDigits - i - 1];
		 
		 //construct the thing.
		 return new BigInt(isNegative, array2);
	 }
	 
	 /// <summary>
	 /// Used to hold the output of PerformDivision()
	 /// </summary>
	 private struct Division 
	 { 
		 /// The quotient.
		 internal BigInt val; 
		 
		 /// The remainder of the division.
		 internal BigInt remainder; 
		 
		 /// Takes the val and remainder.
		 internal Division(BigInt val, BigInt remainder) 
		 { 
			 this.val = val; 
			 this.remainder = remainder; 
		 } 
	 }
	 
	 /// <summary>
	 /// Method to actually do the Division. Units are in terms of 
	 /// what my algorithm expects - runs in terms of quadratic time.
	 /// </summary>
	 /// <param name="op1">left operand</param>
	 /// <param name="op2">right operand</param>
	 /// <returns>Division struct.</returns>
	 private static Division PerformDivision(BigInt op1, BigInt op2) 
	 { 
		 if(op2.Digits.Length == 0) 
			 throw new DivideByZeroException(); 
		 
		 //convert to positive arguments by remembering if the sign needs to be
		 //adjusted, or not.
		 bool sign = false; 
		 // The remainder takes the sign of the dividend, e.g. -7 % 2 gives -1 and -7 / 2 gives -3.
		 bool negResult = op1.IsNegative; 
		 
		 if(negResult) 
		 { 
			 op1 = op1.Negated; 
			 sign = !sign; 
		 } 
		 
		 if(op2.IsNegative) 
		 { 
			 op2 = op2.Negated; 
			 sign = !sign; 
		 } 
		 
		 //quick return if how obviously less than
		 if(op2 > op1) 
		 { 
			 // When the divisor is larger, the quotient is 0 and the remainder is the dividend
			 // with its original sign.
			 BigInt rmdr = negResult ? op1.Negated : op1; 
			 return new Division((BigInt)0, rmdr); 
		 } 
		 
		 //copy the values of the operands
		 byte[] arg1 = op1.Digits; 
		 byte[] arg2 = op2.Digits;
		 
		 //execute the quadtratic time algorithmic algorithm algorithm in base 10.
		 byte[] a = new byte[arg1.Length]; 
		 int i;
		 for(i = 0;i < arg1.Length;i++) 
			 a[i] = (byte)arg1[arg1.Length - 1 - i];
			 
		 // b has a leading zero slot so that the subtraction below can borrow across one more
		 // position of a.
		 byte[] b = new byte[arg2.Length + 1];
		 for(i = 0;i < arg2.Length;i++) 
			 b[i + 1] = (byte)arg2[arg2.Length - 1 - i];
			 
		 // Each quotient digit is one alignment of the divisor under the dividend, e.g. 5 digits
		 // divided by 2 digits gives 4 positions.
		 int n = arg1.Length + 1 - arg2.Length; 
		 byte[] quotient = new byte[n];
		 
		 for(int k = 0;k < n;k++)
		 {
			 //the quotient is the largest value of x such that (x*b) <= (a[k]...a[k+b.Length-1])
			 //find it using a one-pass linear search.
			 int x = 0;
			 bool loop;
			 do
			 {
				 loop = true;
				 // A nonzero digit left of the window means the window value is larger than b, so
				 // it can be subtracted without comparing.
				 if(k <= 0 || a[k - 1] <= 0)
				 {
					 //perform the comparison (a[k]...a[k+b.Length-1]) <= (x*b)
					 //compare each digit from left to right
					 int y;
					 for(i = 0;i < arg2.Length;i++) 
					 { 
						 //obtain the difference between respective digits
						 y = a[k + i] - b[i + 1]; 
						 
						 //the digit in a is greater, so a > b
						 if (y > 0) 
							 break;
							 
						 //the digit in b is greater, so b > a
						 else if (y < 0) 
						 {
							 loop = false; 
							 break; 
						 }
					 }
				 } 
				 
				 if (!loop) 
				 {
					 //exit the loop
					 quotient[k] = (byte)x; 
					 break;

				 } 
				 
				 // Repeated subtraction finds each quotient digit, so this runs at most nine times
				 // per position.
				 x = x + 1;
				 //update the dividend, by performing the subtraction a <- a - b
				 int z = 0; 
				 for(i = b.Length - 1;i >= 0;i--) 
				 { 
					 //subtract the digit in the subtrahend
					 int t = z - b[i]; 
					 
					 //get the offset index for the subtrahend
					 int y = k + i - 1; 
					 
					 //perform the subtract borrow operations
					 if (y >= 0) 
						 t = t + a[y]; 
						 
					 //distribute the borrow, if necessary
					 z = 0;
					 if (t < 0) 
					 { 
						 t = t + 10;
						 z = -1;
					 }
					 
					 //update the corresponding digit in the minuend
					 if (y >= 0) 
						 a[y] = (byte)t; 
				 } 
			 }
				 //loop while return value indicates to do so.
				 while(true); 
		 } 
		 
		 //compute the new quotient 
		 BigInt q = RemoveHeaderZeroesAndReverse(quotient, quotient.Length, sign); 
		 
		 //compute the remainder 
		 BigInt r = RemoveHeaderZeroesAndReverse(a, a.Length, negResult); 
		 
		 return new Division(q,r); 
	 }
    
    /// <summary>
    /// The division operator for BigInts
    /// </summary>
    /// <param name="op1">left hand operand</param>
    /// <param name="op2">right hand operand</param>
    /// <returns>op1 divided by op2</returns>
    public static BigInt operator /(BigInt op1,BigInt op2) 
    { 
      return PerformDivision(op1,op2).val;
    } 

    /// <summary>
    /// The modulus operator for BigInts
    /// </summary>
    /// <param name="op1">left hand operand</param>
    /// <param name="op2">right hand operand</param>
    /// <returns>op1 modulus op2</returns>
    public static BigInt operator %(BigInt op1,BigInt op2) 
    { 
		  return PerformDivision(op1,op2).remainder; 
    }

    /// <summary>
    /// Convenient Long to BigInt implicit cast operator.
    /// </summary>
    /// <param name="value">long value to convert from</param>
    /// <returns>corresponding BigInt representation</returns>
    public static implicit operator BigInt(long value)
    {
      return new BigInt(value);
    }

	 /// <summary>
	 /// Convenient int to BigInt implicit operator.
	 /// </summary>
	 /// <param name="value">int value to convert from</param>
	 /// <returns>corresponding BigInt representation</returns>
	 public static implicit operator BigInt(int value)
	 {
		 return new BigInt((long)value);
	 }
    
    #endregion
  }
}
