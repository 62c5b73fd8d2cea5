/*
 * Manages Windows group membership and account lookups on local or remote machines through WMI,
 * the WinNT provider and LDAP. WMIConnect opens the WMI scope that the query methods share, and
 * each public method turns a failure into an empty, zero, false or null result after logging it.
 * userToLocalGroup adds or removes one account across several groups, checking membership first
 * when adding; on the first failed add it hands the results recorded so far to
 * revertUserFromGroup, which undoes them. For domain accounts, getBaseSearchRoot binds to the
 * default naming context, two search methods resolve group and user distinguished names, and
 * userOperationToDomainGroup edits the group's member attribute.
 */
using System;
using System.Net;
using System.Management;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Principal;
namespace DotNetWindows
{
	public class PamOperation
	{
		/// <summary>
		/// Connects to the default root\CIMV2 namespace of the given computer.
		/// </summary>
		public ManagementScope WMIConnect(string computerName, string loginUser, string password)
		{
			return WMIConnect(computerName, loginUser, password, null);
		}
		/// <summary>
		/// Returns a connected scope, or null after logging if the connection throws; every caller
		/// checks for null before querying.
		/// </summary>
		public ManagementScope WMIConnect(string computerName, string loginUser, string password, string classes)
		{
			try
			{
				// Builds the namespace path from the computer name, for example \\srv01\root\CIMV2
				// for srv01.
				if(classes == null){
					classes = string.Format("\\\\{0}\\root\\CIMV2", computerName);
				}
                string hostName = Dns.GetHostName();
                password=password.Replace("PMP_DQ_CHAR","\"");
				ManagementScope ms;
				// Credentials are attached only for a remote target; "localhost" or this machine's
				// own DNS host name, compared case-insensitively, connects with no
				// ConnectionOptions, under the identity of the current process.
				if (!computerName.Equals("localhost", StringComparison.OrdinalIgnoreCase) && !computerName.Equals(hostName, StringComparison.OrdinalIgnoreCase))
				{
					ConnectionOptions oConn = new ConnectionOptions();
					oConn.Username = loginUser;
					oConn.Password = password; 
					// PacketPrivacy encrypts WMI traffic to the remote host, and Impersonate lets
					// the remote side act as the supplied account.
					oConn.Authentication = AuthenticationLevel.PacketPrivacy;
					oConn.Impersonation = ImpersonationLevel.Impersonate;
					ms = new ManagementScope(classes, oConn);
				}
				else 
				{
				     ms = new ManagementScope(classes, null); 
				}
					
					// Connect is called here so that bad credentials or an unreachable host fail
					// in this try block and come back as null, not on the caller's first query.
					ms.Connect();
				
				return ms;
			}
			catch (Exception ex)
			{
				WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [Exception :] " + ex.Message + " /"
					 + "[Trace :] " + ex.StackTrace);
				return null;
			}
		}

         /// <summary>
         /// Returns one "ACCOUNT_NAME:&lt;object path&gt;" line per member, or an empty string if
         /// the connection fails. On an exception the text starts with "Exception ", so callers
         /// must check for that prefix rather than for null.
         /// </summary>
         public string getUserFromGroup(string ComputerName, string loginUser, string password,String groupName)
	    {
            try
            {
                String user_details="";
                password=password.Replace("PMP_DQ_CHAR","\"");
				ManagementScope ms =WMIConnect(ComputerName, loginUser, password);
				if(ms==null){
					return user_details;
				}
                
                // Local groups are keyed by the machine name as their Domain. The names are
                // escaped twice because they sit inside a quoted object path that is itself inside
                // a double-quoted WQL string.
                ObjectQuery completeQuery = new ObjectQuery("SELECT * FROM Win32_GroupUser where GroupComponent=\"Win32_Group.Domain='"+EscapeWqlPathKeyValue(ComputerName)+"',Name='"+EscapeWqlPathKeyValue(groupName)+"'\"");
                ManagementObjectSearcher allmo = new ManagementObjectSearcher(ms, completeQuery);
            
                foreach (ManagementObject membermo in allmo.Get())
                {
                   // PartComponent is the member's full WMI object path, kept as is with no
                   // splitting into domain and name.
                   user_details+="ACCOUNT_NAME:"+membermo["PartComponent"]+"\n";

                    Console.WriteLine("\t" + membermo["PartComponent"]);
                }
                return user_details;
            }
            catch (Exception e)
            {
				WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [Exception :] " + e.Message + " /"
					 + "[Trace :] " + e.StackTrace);
                return "Exception "+e.Message+" Trace "+e.StackTrace;
            }
	    }
		

		/// <summary>
		/// Runs the eight-parameter overload without SSL and logs each group's pair: index 0 is 1
		/// when the change was made, and index 1 is 1 when the group was skipped as already
		/// handled.
		/// </summary>
		public Dictionary<string, List<int>> userToLocalGroup(string ComputerName, string loginUser, string password, string userName, string groupNames, bool isAdd, string fGroupNames)
		{
            Dictionary<string, List<int>> resultSet = userToLocalGroup(ComputerName, loginUser, password, userName, groupNames, isAdd, fGroupNames, false);
            foreach (KeyValuePair<string, List<int>> kvp in resultSet)
            {
                WindowsOperations.WriteLog("dotnetdll",String.Format("groupName--------{0} done--------{1} already_available-------{2}", kvp.Key, kvp.Value[0], kvp.Value[1]));
            }
            return resultSet;
		}

        /// <summary>
        /// A userName of the form DOMAIN/user switches to domain mode, in which computerName is
        /// used as the domain controller for LDAP. Otherwise the WinNT provider edits the machine's
        /// local groups. The returned dictionary maps each group processed to [done,
        /// already_available]. A group name that repeats in groupNames makes Dictionary.Add throw;
        /// the outer catch logs it and returns the groups recorded so far.
        /// </summary>
        public Dictionary<string, List<int>> userToLocalGroup(string computerName, string loginUser, string password, string userName, string groupNames, bool isAdd, string fGroupNames, bool isSSL)
        {
			DirectoryEntry localMachine = null;
					
			bool isWinDomain = false;
			String winDomainName = computerName;
			
			if(userName != null && userName.Contains("/"))
			{
				String[] domainDotUser = userName.Split('/');
				
				// Only the first two '/' parts are used; DOM/alice sets winDomainName to DOM and
				// userName to alice.
				winDomainName = domainDotUser[0];
				userName = domainDotUser[1];
				isWinDomain = true;
			}

            Dictionary<string, List<int>> resultSet = new Dictionary<string, List<int>>();
            try
            {
                
                WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] userToLocalGroup - [ComputerName :] " + computerName + " /" + "[UserName :] " + loginUser + " /" + "[Password :] **** /" +
					"[account] " + userName + " /" + "[groupName] " + groupNames + " /" + "[isAddtoGroup] " + isAdd+" /" + "[aGroupName] " + fGroupNames);
				
				List<string> groupList = new List<string>();
				
				List<string> finishedGroupList = new List<string>();
				
				// The WMI scope opened here is used only for the membership check when adding. A
				// null scope ends the call with an empty dictionary before any group is touched.
				ManagementScope Scope=WMIConnect(computerName, loginUser, password);
				if(Scope==null){
					return resultSet;
				}
				
				// Comma-separated lists are split without trimming, so "A, B" yields a second name
				// " B" with a leading space.
				if(groupNames.Contains(","))
				{
					groupList = groupNames.Split(',').ToList();
				}
				else
				{
					groupList.Add(groupNames);
				}
				
				if(fGroupNames.Contains(","))
				{
					finishedGroupList = fGroupNames.Split(',').ToList();
				}
				else
				{
					finishedGroupList.Add(fGroupNames);
				}
				
				
				
				for (int i = 0;i<groupList.Count;i++)
				{
					String groupName =  groupList[i];
					int already_available = 0;
					// Adding checks live membership through WMI, so groups the account already
					// belongs to are skipped. Removing instead skips any group named in
					// fGroupNames.
					if (isAdd)
					{
						already_available = checkIsUserFromGroup(winDomainName,computerName, null, null, groupName, userName,Scope);
					}
					else
					{
						if (finishedGroupList.Contains(groupName))
						{
							already_available= 1;
						}
						else
						{
							already_available= 0;
						}
					}
					// A skipped group is recorded as [0,1] and never reaches the directory.
					if(already_available==1){					
						int [] result = { 0, already_available};
                    	resultSet.Add(groupName, result.ToList());
					}
					else{
						int [] result = {0,already_available};
						int failure_flag=0;
						try
						{
							if(!isWinDomain){
								localMachine = new DirectoryEntry(String.Format(CultureInfo.CurrentUICulture,"WinNT://{0}/{1},group", computerName, groupName), loginUser, password, AuthenticationTypes.Secure);
							
								// The bound object must report the schema class "group", compared
								// case-insensitively; anything else counts as a failure, and no
								// change is attempted.
								if (localMachine == null || string.IsNullOrEmpty(localMachine.SchemaClassName) ||
									(string.Compare(localMachine.SchemaClassName, "group", true, CultureInfo.CurrentUICulture) != 0))
								{
									result[0] = 0;
									failure_flag=1;
							}
							else
							{
								string relativepath = String.Format(CultureInfo.CurrentUICulture,"WinNT://{0},user", userName);
                        
								// The flag is set before Invoke; if Invoke or CommitChanges
								// throws, the catch below puts it back to 0, so revert never sees
								// a group that was not changed.
								result[0] = 1;
								if (isAdd)
								{
									localMachine.Invoke("Add", new object[] { relativepath });
								}
								else
								{
									localMachine.Invoke("Remove", new object[] { relativepath });
									
								}
								// CommitChanges is called after the Add or Remove invoke.
								localMachine.CommitChanges();
							}
							}else
							{ 
							
							//Use of Win domain
							DirectoryEntry searchRoot = getBaseSearchRoot(computerName,loginUser,password,isSSL);
							if(searchRoot==null){
								result[0] = 0;
								failure_flag=1;
							}else{
							// Both DNs are resolved from the same search root, which is then
							// disposed. An empty DN from a failed lookup is passed on as it is,
							// and the LDAP edit decides success.
							String groupNameDN = getUserGroupsSpecificInDomain(computerName,loginUser,password,groupName,isSSL,searchRoot);
							String userNameDN = getUserSpecificInDomain(computerName, loginUser, password, userName,isSSL,searchRoot);
							searchRoot.Dispose();
							if(userOperationToDomainGroup(computerName, loginUser, password, userNameDN, groupNameDN,isAdd,isSSL)){
								result[0] = 1;
							}else{
								result[0] = 0;
								failure_flag=1;
							}
							}
							
							
					}
            	}
					catch (Exception ex)
					{  
						// Any exception counts as a failure for this group only; the loop then
						// continues or rolls back as set out below.
						failure_flag=1;
						result[0] = 0;
						WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [Exceptionin :] " + ex.Message + " /"+ "[Trace :] " + ex.StackTrace);
					}
					finally
					{
						if (localMachine != null) localMachine.Dispose();
					}
					// The failed or successful result is recorded before any rollback, so
					// revertUserFromGroup sees this group with done = 0 and leaves it alone.
					resultSet.Add(groupName, result.ToList());
					// Only a failed add rolls back: every group already marked done is removed
					// again, and the loop stops, so later groups are never recorded. A failed
					// remove just moves on to the next group.
					if(failure_flag == 1 & isAdd)
					{
						revertUserFromGroup(computerName, loginUser, password, userName, resultSet, isWinDomain, isSSL);
						break;
					}
					
                }
            }
            return resultSet;
            }
            catch (Exception ex)
            {
				WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [Exception :] " + ex.Message + " /"
					 + "[Trace :] " + ex.StackTrace);
                return resultSet;
            }
            finally
            {
                if (localMachine != null) localMachine.Dispose();
            }
        }

        /// <summary>
        /// Returns the Name of every Win32_Group instance the scope returns, or an empty array on a
        /// connection failure or an exception.
        /// </summary>
        public string[] getAllLocalGroups(string ComputerName, string Username, string password)
        {
            try
            {
                password=password.Replace("PMP_DQ_CHAR","\"");
                WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] getAllLocalGroups - [ComputerName :] " + ComputerName + " /" + "[UserName :] " + Username + " /" + "[Password :] ****");


				ManagementScope Scope=WMIConnect(ComputerName,Username, password);
				if(Scope==null){
					return new String[0];
			}

                ObjectQuery completeQuery = new ObjectQuery("SELECT * FROM Win32_Group ");
                ManagementObjectSearcher allmo = new ManagementObjectSearcher(Scope, completeQuery);
                ManagementObjectCollection allmoc = allmo.Get();

                // Sizing the array by Count walks the query results once, and the foreach then
                // fills it in the same order.
                String[] groupsArray = new String[allmoc.Count];

                int i = 0;
                foreach (ManagementObject membermo in allmoc)
                {
                    groupsArray[i++] = membermo["Name"].ToString();
					WindowsOperations.WriteLog("dotnetdll",String.Format("{0}",membermo["Name"].ToString()));
                    
                }
                return groupsArray;
            }
            catch (Exception ex)
            {
				WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [Exception :] " + ex.Message + " /"
					 + "[Trace :] " + ex.StackTrace);
                return new String[0];
            }
        }

       /// <summary>
       /// Maps each group name to its members, written as DOMAIN\name where the member path can be
       /// parsed. Returns an empty or partial dictionary on failure.
       /// </summary>
       public Dictionary<string,List<string>> getAllLocalGroupsWithUsers(string ComputerName, string Username, string password)
       {
		 Dictionary<string,List<string>> userGroups =new Dictionary<string,List<string>>();
            try
            {
                password=password.Replace("PMP_DQ_CHAR","\"");
                WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] getAllLocalGroups - [ComputerName :] " + ComputerName + " /" + "[UserName :] " + Username + " /" + "[Password :] ****");


				ManagementScope Scope=WMIConnect(ComputerName,Username, password);
				if(Scope==null){
					return userGroups;
			}
	
                ObjectQuery completeQuery = new ObjectQuery("SELECT * FROM Win32_Group ");
                ManagementObjectSearcher allmo = new ManagementObjectSearcher(Scope, completeQuery);
                ManagementObjectCollection allmoc = allmo.Get();

                foreach (ManagementObject membermo in allmoc)
                {
                    
					String groupName = membermo["Name"].ToString();
					
					// Runs one membership query per group, with the same double escaping as in
					// getUserFromGroup.
					ObjectQuery completeQuery1 = new ObjectQuery("SELECT * FROM Win32_GroupUser where GroupComponent=\"Win32_Group.Domain='"+EscapeWqlPathKeyValue(ComputerName)+"',Name='"+EscapeWqlPathKeyValue(groupName)+"'\"");
                	ManagementObjectSearcher allmo1 = new ManagementObjectSearcher(Scope, completeQuery1);
                	ManagementObjectCollection allmo1c = allmo1.Get();
					List<string> usersInGroup = new List<string>();
					WindowsOperations.WriteLog("dotnetdll",String.Format("{0}",groupName));
					foreach (ManagementObject userMo in allmo1c)
                	{
						String usernameWithDomain=userMo["PartComponent"].ToString();
						String formatUsername=usernameWithDomain;
						
						// A path such as \\H\root\cimv2:Win32_UserAccount.Domain="DOM",Name="bob"
						// splits at the comma. The regex takes the text between the outer double
						// quotes of each part, giving DOM\bob. A path with no comma is kept whole.
						if(usernameWithDomain.Contains(",")){
							String [] domainUsernameArray=usernameWithDomain.Split(',');
							Regex matchPattern=new Regex("(?<=\")(.*)(?=\")");
							Match DomainMatch=matchPattern.Match(domainUsernameArray[0]);
							Match usernameMatch=matchPattern.Match(domainUsernameArray[1]);
							formatUsername=DomainMatch.Value + "\\" + usernameMatch.Value;
						}
						usersInGroup.Add(formatUsername);
						WindowsOperations.WriteLog("dotnetdll",String.Format("---------{0}",userMo["PartComponent"].ToString()));
					}
					 userGroups.Add(groupName,usersInGroup);
                }
                return userGroups;
            }
            catch (Exception ex)
            {
				WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [Exception :] " + ex.Message + " /"
					 + "[Trace :] " + ex.StackTrace);
                return userGroups;
            }
       }

        /// <summary>
        /// Returns 1 if the account is a direct member of the group and 0 otherwise; a failed query
        /// also returns 0, so an error reads as "not a member". The scope passed in is reused, and
        /// one is opened only when it is null.
        /// </summary>
        public int checkIsUserFromGroup(string domain, string computerName, string loginName, string password, string groupName, string userName,ManagementScope Scope)
        {
            try
            {

			    WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] checkIsUserFromGroup - [ComputerName :] "
										   + computerName + " /" + "[UserName :] " + loginName + " /" + "[Password :] **** /" +
									"[account] " + userName + " /" + "[groupName] " + groupName + " ");
									
				if(Scope==null){
					Scope=WMIConnect(computerName, loginName, password);
				}

				if(userName != null && userName.Contains("/"))
				{
					String[] domainDotUser = userName.Split('/');
				
					domain = domainDotUser[0];
					userName = domainDotUser[1];
					
				}
				
				if(userName != null && userName.Contains("\\"))
				{
					String[] domainDotUser = userName.Split('\\');
				
					domain = domainDotUser[0];
					userName = domainDotUser[1];
					
				}


                // Matches on both ends of the association, so the count is at least 1 only when
                // this exact group and account pair exists.
                String queryParam="SELECT * FROM Win32_GroupUser where GroupComponent=\"Win32_Group.Domain='"+EscapeWqlPathKeyValue(computerName)+"',Name='"+EscapeWqlPathKeyValue(groupName)+"'\" and PartComponent=\"Win32_UserAccount.Domain='"+EscapeWqlPathKeyValue(domain)+"',Name='"+EscapeWqlPathKeyValue(userName)+"'\"";
                ObjectQuery completeQuery = new ObjectQuery(queryParam);
                ManagementObjectSearcher allmo = new ManagementObjectSearcher(Scope, completeQuery);
                ManagementObjectCollection allmoc = allmo.Get();
				WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [query :] " + queryParam + " /" + "[count :] " + allmoc.Count);
                if (allmoc.Count >=1 )
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
				WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [Exception :] " + ex.Message + " /"
					 + "[Trace :] " + ex.StackTrace);
                return 0;
            }
        }
		
		 /// <summary>
		 /// Undoes the adds made by userToLocalGroup: only groups whose done flag (index 0) is 1
		 /// have the user removed again. The try wraps the whole loop, so one exception stops the
		 /// rollback for the groups after it.
		 /// </summary>
		 private void revertUserFromGroup(string computerName, string loginUser, string password, string userName, Dictionary<String, List<int>> resultSet, bool isWinDomain, bool isSSL)
		 {
			 DirectoryEntry localMachine = null;
            try
            {
                
                foreach (KeyValuePair<String, List<int>> result in resultSet)
                {
                    string groupName = result.Key;

                    if (result.Value[0] == 1)
                    {
						if(isWinDomain){
							
							// Domain groups are rolled back through LDAP by resolving both DNs
							// again; if no search root can be bound, that group is skipped.
							DirectoryEntry searchRoot = getBaseSearchRoot(computerName,loginUser,password,isSSL);
							if(searchRoot==null){
								continue;
							}
							
							String groupNameDN = getUserGroupsSpecificInDomain(computerName,loginUser,password,groupName,isSSL,searchRoot);
							
							String userNameDN = getUserSpecificInDomain(computerName, loginUser, password, userName,isSSL,searchRoot);
							searchRoot.Dispose();
							userOperationToDomainGroup(computerName, loginUser, password, userNameDN, groupNameDN,false,isSSL);
							continue;
							
						}else{
							// One DirectoryEntry variable is reused across groups, so the previous
							// binding is disposed before each new one, and the last is disposed in
							// finally.
							if (localMachine != null) localMachine.Dispose();
							localMachine = new DirectoryEntry(String.Format(CultureInfo.CurrentUICulture,"WinNT://{0}/{1},group", computerName, groupName), loginUser, password, AuthenticationTypes.Secure);
                        
							if (localMachine == null || string.IsNullOrEmpty(localMachine.SchemaClassName) ||
								(string.Compare(localMachine.SchemaClassName, "group", true, CultureInfo.CurrentUICulture) != 0))
							{
									continue;
							}
						}
						
						string relativepath = String.Format(CultureInfo.CurrentUICulture,"WinNT://{0},user", userName);
                        
						localMachine.Invoke("Remove", new object[] { relativepath });
						localMachine.CommitChanges();
                   	 }
                }
            }
            catch (Exception ex)
            {
				WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [Exception :] " + ex.Message + " /"
					 + "[Trace :] " + ex.StackTrace);
            }
            finally
            {
                if (localMachine != null) localMachine.Dispose();
            }
        }

        public string readSID(ManagementScope Scope, string domain, string UserSpecific)
        {
            try
			{ 
				String sid="";
				
				// DOMAIN\name overrides the domain argument.
				if(UserSpecific.Contains("\\"))
				{
						String[] domainDotUser = UserSpecific.Split('\\');

						domain = domainDotUser[0];
						UserSpecific = domainDotUser[1];
				}	

                // Uses plain WQL string escaping, since these values are compared as literals, not
                // as object-path keys.
                ObjectQuery completeQuery = new ObjectQuery("SELECT * FROM Win32_UserAccount where Name='"+EscapeWqlValue(UserSpecific)+"' and Domain='"+EscapeWqlValue(domain)+"'");
                ManagementObjectSearcher allmo = new ManagementObjectSearcher(Scope, completeQuery);
				
					
                foreach (ManagementObject membermo in allmo.Get())
                {
					WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] SID-- [Name :] " + membermo["Name"] + " /" +
									"[Domain :] " + membermo["Domain"] + " /" + "[SID :] " + membermo["SID"]);	
					// If several accounts match, the last one's SID is returned; if none match,
					// the result is "".
					sid= membermo["SID"].ToString();
					
                }

				return sid;
            }
            catch (Exception ex)
            {
				WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [Exception :] " + ex.Message + " /"
					 + "[Trace :] " + ex.StackTrace);
                return "";
            }

        }
		
		/// <summary>
		/// Finds a group by cn under the search root and returns its distinguishedName, or "" if
		/// there is no match or the search fails. A search root built here, when none is passed,
		/// comes from getBaseSearchRoot with the same credentials.
		/// </summary>
		public String getUserGroupsSpecificInDomain(String domainController, String userName, String password, String groupName,bool isSSL,DirectoryEntry searchRoot=null)
		{
			String groupNameDn = "";
			try
            {
				WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] getUserGroupsSpecificInDomain "
								+" [domainController :] " + domainController + " /" 
								+ "[userName :] " + userName + " [password :] **** /"
								+" [groupName :] " + groupName);
				if(searchRoot==null){
					searchRoot=getBaseSearchRoot(domainController,userName,password,isSSL);
					if(searchRoot==null){
						return groupNameDn;
					}
				}
					
				 DirectorySearcher mySearcher = new DirectorySearcher( searchRoot );
				 
				 // Requires both objectClass and objectCategory to be group, and matches cn
				 // exactly after escaping, so wildcards in groupName are not expanded.
				 string qry = "(&(objectClass=group)(objectCategory=group) (cn="+EscapeLdapFilterValue(groupName)+"))";
				 
				 mySearcher.Filter = qry;
				 
				 mySearcher.PropertiesToLoad.Add("Name");
				 mySearcher.PropertiesToLoad.Add("distinguishedname");
				 
				 SearchResult result;
				 
				 SearchResultCollection resultCol = mySearcher.FindAll();
				 
				 if( resultCol != null )
				 {
				 	 for(int counter = 0; counter < resultCol.Count; counter++)
				 	 {
						 result = resultCol[counter];
						 // When several entries match, each one with both properties overwrites
						 // the last, so the DN of the final such entry is returned.
						 if( result.Properties.Contains("distinguishedname") && result.Properties.Contains("name") )
				 		 {
							groupNameDn = (String)result.Properties["distinguishedname"][0];
						 }
					 }
				 }
					
				resultCol.Dispose();
				mySearcher.Dispose();
				WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [Result of groupName :] " + groupName +" /"+ "[DN :] " + groupNameDn );
				
				return groupNameDn;
			}
			catch(Exception ex){
				WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [Exception :] " + ex.Message + " /" + "[Trace :] " + ex.StackTrace);
				return "";
			}
			
		}
		
		/// <summary>
		/// Works like getUserGroupsSpecificInDomain but looks for a person-category user by cn.
		/// Returns that user's distinguishedName, or "" if none is found or the search fails.
		/// </summary>
		public String getUserSpecificInDomain(String domainController, String userName, String password, String checkName,bool isSSL,DirectoryEntry searchRoot=null)
		{
			String checkNameDn = "";
			try
            {
				WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] getUserSpecificInDomain "
								+" [domainController :] " + domainController + " /" 
								+ "[userName :] " + userName + " [password :] **** /"
								+" [checkName :] " + checkName);
				if(searchRoot==null){				
					searchRoot=getBaseSearchRoot(domainController,userName,password,isSSL);
					if(searchRoot==null){
					 	return checkNameDn;
					}
				}
					
				DirectorySearcher mySearcher = new DirectorySearcher( searchRoot );
				
				string qry = "(&(objectClass=user)(objectCategory=person) (cn="+EscapeLdapFilterValue(checkName)+"))";
				
				mySearcher.Filter = qry;
				
				mySearcher.PropertiesToLoad.Add("Name");
				mySearcher.PropertiesToLoad.Add("distinguishedname");

				SearchResult result;
				
				SearchResultCollection resultCol = mySearcher.FindAll();
				if( resultCol != null )
				{
					for(int counter = 0; counter < resultCol.Count; counter++)
					{
						result = resultCol[counter];
						if( result.Properties.Contains("distinguishedname") && result.Properties.Contains("name") )
						{
							checkNameDn = (String)result.Properties["distinguishedname"][0];
							
						}
					}
				}
			
				resultCol.Dispose();
				mySearcher.Dispose();
				WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [Result of checkName :] " + checkName +" /"+ "[DN :] " + checkNameDn );
				
				return checkNameDn;
				}catch(Exception ex){
					WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [Exception :] " + ex.Message + " /" + "[Trace :] " + ex.StackTrace);
					return "";
				}
			
		}
		
		/// <summary>
		/// Reads defaultNamingContext from RootDSE, then returns an entry bound to that naming
		/// context; the caller owns it and must dispose it. Returns null if either step throws.
		/// </summary>
		public DirectoryEntry getBaseSearchRoot(String domainController, String userName, String password,bool isSSL)
		{
			WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] getBaseSearchRoot "
									+" [domainController :] " + domainController + " /" 
									+ "[userName :] " + userName + " [password :] **** /");
			try{
				String path="";
				AuthenticationTypes authenticationTypes;
				// SSL uses port 636 with the Encryption flag; otherwise the default port is used
				// with AuthenticationTypes.None.
				if(isSSL){
					path = "LDAP://"+domainController+":636/"+"RootDSE";
					authenticationTypes=AuthenticationTypes.Encryption;
				}else{
					path = "LDAP://"+domainController+"/"+"RootDSE";
					authenticationTypes=AuthenticationTypes.None;
				}
				DirectoryEntry Root_DSE = new DirectoryEntry( path, userName, password,authenticationTypes );
				String domain = Root_DSE.Properties["defaultNamingContext"].Value.ToString();
				Root_DSE.Dispose();
				 
				if(isSSL){
					path = "LDAP://"+domainController+":636/"+ domain;
				}else{
					path = "LDAP://"+domainController+"/"+ domain;
				}
				
				return new DirectoryEntry( path, userName, password,authenticationTypes );
				
			}catch(Exception ex){
				WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [Exception :] " + ex.Message + " /" + "[Trace :] " + ex.StackTrace);
				return null;
			}
			
		}
		
		
		/// <summary>
		/// Binds directly to the group by its DN and adds or removes userDn in its member
		/// attribute. Returns true only if CommitChanges completes.
		/// </summary>
		public bool userOperationToDomainGroup(string domainController, string loginName, string password, String userDn,String groupDn, bool isAdd, bool isSSL=false)
			{
				DirectoryEntry entry = null;
				try{
					
					entry = new DirectoryEntry("LDAP://"+domainController+(isSSL?":636/":"/")+groupDn, loginName, password, isSSL?AuthenticationTypes.Encryption:AuthenticationTypes.None);
					
					if(isAdd){
						entry.Properties["member"].Add(userDn);
					}else{
						entry.Properties["member"].Remove(userDn);
					}
					
					// The change to member is written to the directory by CommitChanges; until
					// then it is held only in the local property cache.
					entry.CommitChanges();
					
					return true;
				}catch(Exception ex){
					WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [Exception :] " + ex.Message + " /" + "[Trace :] " + ex.StackTrace);
					return false;
				}finally{
					if (entry != null) entry.Close();
				}
			}

		/// <summary>
		/// Escapes characters that have special meaning in an LDAP filter, as hex escapes. The
		/// backslash goes first so the escapes added later are not escaped again; a*(b) becomes
		/// a\2a\28b\29. A null value is returned as null.
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			if(value == null){
				return value;
			}
			return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
		}

		/// <summary>
		/// Escapes backslashes and single quotes for a single-quoted WQL literal; O'Neil becomes
		/// O\'Neil.
		/// </summary>
		private static string EscapeWqlValue(string value)
		{
			if(value == null){
				return value;
			}
			return value.Replace("\\", "\\\\").Replace("'", "\\'");
		}

		/// <summary>
		/// The first pass escapes the value for a single-quoted key inside an object path. The
		/// second pass escapes that result again for the double-quoted WQL string around the path,
		/// so O'Neil becomes O\'Neil and then O\\'Neil.
		/// </summary>
		private static string EscapeWqlPathKeyValue(string value)
		{
			if(value == null){
				return value;
			}
			string keyValue = value.Replace("\\", "\\\\").Replace("'", "\\'");
			return keyValue.Replace("\\", "\\\\").Replace("\"", "\\\"");
		}
	}
} 
