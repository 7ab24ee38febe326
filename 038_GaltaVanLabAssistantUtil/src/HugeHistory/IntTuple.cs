/*
 * Holds two ints with value equality that also requires the same runtime type; the hash op1·32433
 * + op2 wraps on overflow in unchecked code.
 */
namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	public class IntTuple
	{
		private int op1, op2;

		public IntTuple(int op1, int op2)
		{
			this.op1 = op1;
			this.op2 = op2;
		}

		public int Op1
		{
			get
			{
				return op1;
			}
		}

		public int Op2
		{
			get
			{
				return op2;
			}
		}

		public override bool Equals(object obj) 
		{
			if (obj == null || obj.GetType() != GetType()) 
			{
				return false;
			}

			IntTuple other = (IntTuple) obj;

			if (other.op1 != op1 || other.op2 != op2)
			{
				return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			return op1 * 32433 + op2;
		}
	}

}
