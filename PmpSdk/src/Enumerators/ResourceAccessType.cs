namespace PmpSdk.Enumerators
{
	/// <summary>
	/// ResourceAccessType is an Enumerator which lists the various access types available for "Share Resource" API.
	/// These values usually signifies the particular access privilage you are trying to grant to a user on resource
	/// </summary>
	/*
		View - Represents that the API is used to ADD the 
		Modify - Represents that the API is used to Modify an already existing Access
		Owner - Represents that the API is used to Increase Existing User Access TO OWNERSHIP (transfer of ownership)
		Revoke - Represents that the API is used to remove an already existing Access to the user for an resource
	*/
	public enum ResourceAccessType
	{
		/// <summary>
		/// This value which represents "View" access is used to PASSWORD. 
		/// This signifies that the user will be given ONLY VIEW PERMISSION ON Password of the specified resource
		/// </summary>
		View 		= 1,

		/// <summary>
		/// This value which represents "MODIFY" access This signifies that the user will be given 
		/// ONLY MODIFY PERMISSION ON Password of the specified resource.
		/// </summary>
		Modify 		= 2,

		/// <summary>
		/// This value which represents "Owner" access means User's access will be elevted from VIEW/MODIFY acesss to Ownership Acess
		/// </summary>
		Fullaccess  = 3,

		/// <summary>
		/// This value which represents "Revoke" access is ONLY revoke/block operation. This signifies that the user will NOT BE given any special access permission on the Password of the specified resource, 
		/// that means CHANGING THIS ACCESS TO "Revoke" is nothing but BLOCKING the user's access to View, Modify and OwnerShip operations as well as User's access to see the password 
		/// while accessing the resource and the Account.  REVOKING entire access of the user from a resource
		/// </summary>
		Revoke 		= 4
	}
}
