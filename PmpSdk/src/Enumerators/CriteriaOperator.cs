namespace PmpSdk.Enumerators
{
	/// <summary>
	/// Represents the operations to be done on the search criteria
	/// </summary>
	/*
		CONTAINS - Represents that the each criteria should contain the provide key
		DOESNOTCONTAIN - Represents that the each criteria shuld not contain the provide key
	 EQUALS - Represents that the each criteria should be equal to the provide key
		NOTEQUALS - Represents that the value each criteria should not be equal to the provide key
		STARTSWITH - Represents that the each criteria should start with the key
		ENDSWITH - Represents that the each criteria should end with the key
	*/
	public enum CriteriaOperator
	{
		/// <summary>
		/// Represents that the each criteria should contain the provide key
		/// </summary>
		CONTAINS = 0,

		/// <summary>
		/// Represents that the each criteria shuld not contain the provide key
		/// </summary>
		DOESNOTCONTAIN = 1,

		/// <summary>
		/// Represents that the each criteria should be equal to the provide key 
		/// </summary>
		EQUALS = 2,

		/// <summary>
		/// Represents that the value each criteria should not be equal to the provide key 
		/// </summary>
		NOTEQUALS = 3,

		/// <summary>
		/// Represents that the each criteria should start with the key
		/// </summary>
		STARTSWITH = 4,

		/// <summary>
		/// Represents that the each criteria should end with the key
		/// </summary>
		ENDSWITH = 5
	}
}
