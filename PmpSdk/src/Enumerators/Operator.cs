namespace PmpSdk.Enumerators
{
	/// <summary>
	/// Represents the operators of the search condition
	/// </summary>
	/*
		And - Represents And Operator
		Or - Represents Or Operator
	*/

	public enum Operator	
	{
		/// <summary>
		/// Represents And Operator
		/// </summary>
		And = 1,
	
		/// <summary>
		/// Represents Or Operator 
		/// </summary>
		Or	= 2
	}
}
