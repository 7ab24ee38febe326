namespace GaltaVan.LabAssistant.Util.Regulation
{
	/// <summary>
	/// Contains the objects and operations forming an algebra.
	/// </summary>
	/// <remarks>
	/// The intent is to supply operators used in a differential equation. The return values forms the
	/// solution, and the algebra to form the operations on so one can perform arthimetic operations on
	/// derived types.
	/// </remarks>
	public class Algebra<T>
	{
		/// <summary>
		/// The zero/added identity element of algebra.
		/// </summary>
		public readonly T Zero;

		/// <summary>
		/// Addition operator used.
		/// </summary>
		public readonly BinaryOperator<T> AddOperator;

		/// <summary>
		/// Subtraction operator.
		/// </summary>
		public readonly BinaryOperator<T> SubOperator;
		
		/// <summary>
		/// Product operator.
		/// </summary>
		public readonly BinaryOperator<T> MulOperator;

		/// <summary>
		/// Inverse operator. Maps every x to -x.
		/// </summary>
		public readonly UnaryOperator<T> InvOperator;

		/// <summary>
		/// Make a new (constant) algebra for use in a linear partial equation.
		/// </summary>
		/// <param name="zero">Identity/zero element of the algebra</param>
		/// <param name="addOperator">Addition of two elements in the algebra</param>
		/// <param name="subOperator">Subtraction of two elements in the algebra</param>
		/// <param name="mulOperator">Product of two elements in the algebra, need not be commutative</param>
		/// <param name="invOperator">inverse (additive) operator of every element in the algebra</param>
		/// <remarks><b>Note!</b> Any derived instance of a linear operator should hold no state.
		/// <code>prod == mul o add o prod o (inv x inv)</code>
		/// </remarks>
		public Algebra(T zero, BinaryOperator<T> addOperator, BinaryOperator<T> subOperator,
			BinaryOperator<T> mulOperator, UnaryOperator<T> invOperator)
		{
			// The operators are stored as given without null checks; callers must supply all five.
			Zero = zero;
			AddOperator = addOperator;
			SubOperator = subOperator;
			MulOperator = mulOperator;
			InvOperator = invOperator;
		}
	}

	/// <summary>
	/// Make a variation on algebra to support sparse operations.
	/// </summary>
	public class SparseAlgebra<T>: Algebra<T>
	{
		/// <summary>
		/// The zero operator, isZero(x) = (x == Zero).
		/// </summary>
		public readonly UnaryCondition<T> IsZeroOperator;

		/// <summary>
		/// Make a new (constant) algebra for use in a linear partial equation.
		/// </summary>
		/// <param name="zero">Identity/zero element of the algebra</param>
		/// <param name="addOperator">Addition of two elements in the algebra</param>
		/// <param name="subOperator">Subtraction of two elements in the algebra</param>
		/// <param name="mulOperator">Product of two elements in the algebra, need not be commutative</param>
		/// <param name="invOperator">inverse (additive) operator of every element in the algebra</param>
		/// <param name="isZeroOperator">isZeroOperator of every element in the algebra</param>
		public SparseAlgebra(T zero, BinaryOperator<T> addOperator, BinaryOperator<T> subOperator,
			BinaryOperator<T> mulOperator, UnaryOperator<T> invOperator,
			UnaryCondition<T> isZeroOperator) : base(zero, addOperator, subOperator, mulOperator, invOperator)
		{
			// IsZeroOperator lets sparse code skip zero elements without relying on equality of T
			// with Zero.
			IsZeroOperator = isZeroOperator;
		}
	}
}
