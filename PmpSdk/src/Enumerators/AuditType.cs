namespace PmpSdk.Enumerators
{	
	/// <summary>
	/// Represents Audit Type to generate the report
	/// </summary>
	/*
		User - Represents the Audit Type for User
		Resource - Represents the Audit Type for Resource
			None - Represents no Audit type specified i.e. both
	*/
	public enum AuditType
	{	
		/// <summary>
		/// Represents the Audit Type as User
		/// </summary>
		User = 1,
	
		/// <summary>
		/// Represents the Audit Type as Resource
		/// </summary>
		Resource = 2,

		/// <summary>
		/// Represents the no Audit Type i.e. both 
		/// </summary>
		None = 3
	}
}
