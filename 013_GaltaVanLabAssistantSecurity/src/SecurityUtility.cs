/*
 * Converts Windows security identifiers (SIDs) between native pointer, byte-array and string
 * forms, reads the user and group SIDs from a WindowsIdentity's access token, and searches the
 * directory for users and groups. Token reads use two calls: the first, with an empty buffer, only
 * learns the needed size, and the second fills unmanaged memory from which SIDs are copied into
 * managed arrays before the memory is freed. The directory search builds an LDAP filter from the
 * wanted entity kind and an optional letters-only name prefix, then maps each usable result to a
 * DomainEntityInfo. All members are static.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace GaltaVan.LabAssistant.Security
{
    /// <summary>
    /// General utility methods for handling security issues.
    /// </summary>
    public sealed class SecurityUtility
    {
        /// <summary>
        /// Private so the class cannot be instantiated; it only groups static helpers.
        /// </summary>
        private SecurityUtility()
        {
        }

        /// <summary>
        /// Two overloads of the same native function: this one reads a SID already in native
        /// memory, the next marshals a managed byte array. Either way the native side allocates the
        /// output string, which must be released with LocalFree.
        /// </summary>
        [DllImport("advapi32", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern bool ConvertSidToStringSid(IntPtr pSID, ref IntPtr ptrSid);

        [DllImport("advapi32", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern bool ConvertSidToStringSid(byte[] pSID, ref IntPtr ptrSid);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Returns the textual "S-1-..." form of a SID held in native memory, or throws
        /// Win32Exception with the last Win32 error when conversion fails.
        /// </summary>
        internal static string SidToStringSid(IntPtr pSid)
        {
            IntPtr ptrSid = IntPtr.Zero;
            try
            {
                if (ConvertSidToStringSid(pSid, ref ptrSid))
                    return Marshal.PtrToStringAuto(ptrSid);
                else
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                // Runs on both the success and the exception path; on success the text has already
                // been copied into a managed string, so the native buffer is no longer needed.
                LocalFree(ptrSid);
            }
        }

        /// <summary>
        /// Copies the SID into a managed array of exactly GetLengthSid bytes, so it outlives the
        /// token buffer it points into; returns null when the pointer does not hold a valid SID.
        /// </summary>
        internal static byte[] SidToByteArray(IntPtr pSid)
        {
            if (IsValidSid(pSid))
            {
                int length=GetLengthSid(pSid);
                byte[] sid=new byte[length];
                Marshal.Copy(pSid, sid, 0, length);
                return sid;
            }
            return null;
        }

        /// <summary>
        /// Byte-array overload; the directory search uses it on the binary objectSid attribute.
        /// </summary>
        internal static string SidToStringSid(byte[] sid)
        {
            IntPtr ptrSid = IntPtr.Zero;
            try
            {
                if (ConvertSidToStringSid(sid, ref ptrSid))
                    return Marshal.PtrToStringAuto(ptrSid);
                else
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                LocalFree(ptrSid);
            }
        }

        /// <summary>
        /// Members take consecutive values from 1 (TokenUser = 1, TokenGroups = 2, and so on) to
        /// match the native enumeration, so the order must not change.
        /// </summary>
        private enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1,
            TokenGroups,
            TokenPrivileges,
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId,
            TokenGroupsAndPrivileges,
            TokenSessionReference,
            TokenSandBoxInert,
            TokenAuditPolicy,
            MaxTokenInfoClass
        }

        /// <summary>
        /// Mirrors the native layout: a pointer to a SID inside the token buffer plus attribute
        /// flags. The pointer is only valid while that buffer is allocated.
        /// </summary>
        private struct SID_AND_ATTRIBUTES
        {
            internal IntPtr pSid;
            internal int attributes;

            internal SID_AND_ATTRIBUTES(IntPtr pSid, int attributes)
            {
                this.pSid=pSid;
                this.attributes=attributes;
            }
        }

        /// <summary>
        /// Holds the single entry that a TokenUser query returns.
        /// </summary>
        private struct TOKEN_USER
        {
            internal SID_AND_ATTRIBUTES sidAndAttributes;

            internal TOKEN_USER(SID_AND_ATTRIBUTES sidAndAttributes)
            {
                this.sidAndAttributes=sidAndAttributes;
            }
        }

        [DllImport("advapi32", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern bool GetTokenInformation(
            IntPtr TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass,
            IntPtr  pTokenInformation, int TokenInformationLength, out int ReturnLength);

        [DllImport("advapi32", SetLastError=true)]
        private static extern bool IsValidSid(IntPtr pSid);

        [DllImport("advapi32", SetLastError=true)]
        private static extern int GetLengthSid(IntPtr pSid);

        /// <summary>
        /// Win32 error code the sizing call is expected to report when given a zero-length buffer.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER=122;

        /// <summary>
        /// Returns the binary SID of the user the token belongs to. The sizing call must fail with
        /// ERROR_INSUFFICIENT_BUFFER; if it succeeds or fails for any other reason, a
        /// Win32Exception is thrown.
        /// </summary>
        public static byte[] GetWindowsUserSid(WindowsIdentity identity)
        {
            if (identity==null)
                throw new ArgumentNullException("identity");

            int returnLength;
            if (!GetTokenInformation(identity.Token, TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, 0, out returnLength)
                && Marshal.GetLastWin32Error()==ERROR_INSUFFICIENT_BUFFER)
            {
                IntPtr tokenInfo=Marshal.AllocHGlobal(returnLength);
                try 
                {
                    if (GetTokenInformation(identity.Token, TOKEN_INFORMATION_CLASS.TokenUser, tokenInfo, returnLength, out returnLength))
                    {
                        TOKEN_USER userInfo=(TOKEN_USER)Marshal.PtrToStructure(tokenInfo, typeof(TOKEN_USER));
                        // The SID is copied here, before the finally block frees the buffer it
                        // lives in.
                        return SidToByteArray(userInfo.sidAndAttributes.pSid);
                    }
                    else
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                finally 
                {
                    Marshal.FreeHGlobal(tokenInfo);
                }
            }
            else 
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
        
        /// <summary>
        /// Returns one byte array per group in the token, in token order; an element is null if its
        /// SID fails IsValidSid.
        /// </summary>
        public static byte[][] GetWindowsUserGroupSids(WindowsIdentity identity)
        {
            if (identity==null)
                throw new ArgumentNullException("identity");

            int returnLength;
            if (!GetTokenInformation(identity.Token, TOKEN_INFORMATION_CLASS.TokenGroups, IntPtr.Zero, 0, out returnLength)
                && Marshal.GetLastWin32Error()==ERROR_INSUFFICIENT_BUFFER)
            {
                IntPtr groupInfo=Marshal.AllocHGlobal(returnLength);
                try 
                {
                    if (GetTokenInformation(identity.Token, TOKEN_INFORMATION_CLASS.TokenGroups, groupInfo, returnLength, out returnLength))
                    {
                        // The first 32-bit value of the buffer is the number of group entries that
                        // follow.
                        int groupCount=Marshal.ReadInt32(groupInfo);
                        byte[][] sids=new byte[groupCount][];
                        // The token buffer starts with a 4-byte group count followed by the
                        // SID_AND_ATTRIBUTES array; on 64-bit processes the array is
                        // pointer-aligned, so the array starts at an offset of the pointer size.
                        IntPtr nextEntry=(IntPtr)((long)groupInfo + IntPtr.Size);
                        for (int i=0; i<groupCount; i++)
                        {
                            SID_AND_ATTRIBUTES group=(SID_AND_ATTRIBUTES)Marshal.PtrToStructure(nextEntry, typeof(SID_AND_ATTRIBUTES));

                            sids[i]=SidToByteArray(group.pSid);
                            // Steps by the managed size of one entry, which includes padding: 16
                            // bytes in a 64-bit process (8-byte pointer, 4-byte int, 4 padding)
                            // and 8 bytes in a 32-bit one.
                            nextEntry=(IntPtr)((long)nextEntry + Marshal.SizeOf(typeof(SID_AND_ATTRIBUTES)));
                        }

                        return sids;
                    }
                    else
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                finally 
                {
                    Marshal.FreeHGlobal(groupInfo);
                }
            }
            else 
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
        
        /// <summary>
        /// sAMAccountType values the search keeps; results with any other value are skipped.
        /// </summary>
        public const int SAM_GROUP_OBJECT=0x10000000;
        public const int SAM_NORMAL_USER_ACCOUNT=0x30000000;

        /// <summary>
        /// Returns the first value of a result property, or null when the property is missing or
        /// has no values.
        /// </summary>
        private static object GetSearchProperty(SearchResult searchResult, string valueName)
        {
            ResultPropertyValueCollection resultValues=searchResult.Properties[valueName];
            if (resultValues!=null && resultValues.Count>0)
                return resultValues[0];
            else
                return null;
        }

        /// <summary>
        /// Any wantedEntities value other than Users or Groups searches both kinds. Results are
        /// dropped if they are distribution groups, lack a SID, lack both displayName and cn, have
        /// an unlisted account type, or yield no GUID.
        /// </summary>
        public static DomainEntityInfo[] SearchUsersAndGroups(string filter, SearchEntity wantedEntities)
        {
            ArrayList foundSids=new ArrayList();

            string searchFilter;
            if (wantedEntities==SearchEntity.Users)
                searchFilter="(&(objectcategory=person)(objectclass=user))";
            else if (wantedEntities==SearchEntity.Groups)
                searchFilter="(objectcategory=group)";
            else
                searchFilter="(|(objectCategory=group)(&(objectcategory=person)(objectclass=user)))";

            if (filter!=null && filter.Length>0)
            {

                // Walks backwards so that removing a character never shifts the characters still
                // to be checked. Example: "a(b" keeps 'b' at 2, removes '(' at 1 to give "ab",
                // then keeps 'a' at 0.
                int i=filter.Length;
                // remove all characters that are not a letter, digit or white space,
                // so that no LDAP filter syntax can be injected
                while ((--i)>=0) 
                {
                    if (!Char.IsLetterOrDigit(filter[i]) && !char.IsWhiteSpace(filter[i]))
                        filter=filter.Remove(i, 1);
                }
                    
                // The anr term with a trailing * matches names starting with the text. Example:
                // "jo" with Groups gives "(&(anr=jo*)(objectcategory=group))". If stripping
                // removed every character, the term becomes "anr=*".
                searchFilter="(&(anr="+filter+"*)"+searchFilter+")";
            }

            using (DirectorySearcher searcher=new DirectorySearcher(searchFilter))
            {
                // Only these attributes are requested; any other property read below would come
                // back empty.
                searcher.PropertiesToLoad.AddRange(new string[] 
                                                       {"cn", "objectGuid", "objectSid", 
                                                           "groupType", "userPrincipalName", 
                                                           "displayName", "description", 
                                                           "samaccounttype", "samAccountName"});
                using (SearchResultCollection results=searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        // Only groups carry groupType, so users bypass this check.
                        object groupTypeProperty=GetSearchProperty(result, "groupType");
                        if (groupTypeProperty is int)
                        {
                            int groupType=(int)groupTypeProperty;
                            // Bit 31 set marks a security group; a negative int such as
                            // -2147483646 keeps that bit when widened for the mask, so security
                            // groups pass and the rest are skipped.
                            if ((groupType & 0x80000000)==0)
                                continue; // Ignore distribution groups
                        }

                        byte[] objectGuid=GetSearchProperty(result, "objectGuid") as byte[];
                        byte[] objectSid=GetSearchProperty(result, "objectSid") as byte[];

                        // Results without a binary objectSid are skipped.
                        if (objectSid!=null)
                        {
                            UserId userId=UserId.Empty;
                            string sid=SidToStringSid(objectSid);
                            
                            string displayName=GetSearchProperty(result, "displayName") as string;
                            // Falls back to cn when displayName is absent; results with neither
                            // are skipped.
                            if (displayName==null)
                                displayName=GetSearchProperty(result, "cn") as string;
                            if (displayName!=null)
                            {
                                
                                string userPrincipalName=GetSearchProperty(result, "userPrincipalName") as string;

                                string description=GetSearchProperty(result, "description") as string;
						
                                string samAccountName=GetSearchProperty(result, "samAccountName") as string;

                                // No mail attribute is requested, so every entry gets an empty
                                // email.
                                string email="";
                                
                                object samAccountType=GetSearchProperty(result, "samaccounttype");
                                if (samAccountType is int)
                                {
                                    EntityType type;
                                    int sat=(int)samAccountType;
                                    // Only exact matches are accepted: 0x10000000 becomes a Group,
                                    // 0x30000000 a User, and any other value skips the result.
                                    if (sat==SAM_GROUP_OBJECT)
                                        type=EntityType.Group;
                                    else if (sat==SAM_NORMAL_USER_ACCOUNT)
                                        type=EntityType.User;

                                    else
                                        continue;

                                    // Prefers the GUID returned by the search; otherwise binds to
                                    // the entry's path to read it.
                                    if (objectGuid!=null)
                                        userId=new UserId(objectGuid);
                                    else
                                    {
                                        // Any failure while binding is swallowed, leaving userId
                                        // as Empty so the result is dropped below.
                                        try 
                                        {
                                            using (DirectoryEntry entry=new DirectoryEntry(result.Path))
                                                userId=new UserId(entry.Guid.ToString());
                                        }
                                        catch { }
                                    }

                                    if (userId!=UserId.Empty)
                                        foundSids.Add(new DomainEntityInfo(userId, type, true, displayName, samAccountName, userPrincipalName, description, email));
                                }
                            }
                        }
                    }
                }
            }
            // Converts the collected entries to a typed array, which is empty when nothing
            // matched.
            return (DomainEntityInfo[])foundSids.ToArray(typeof(DomainEntityInfo));
			
		}
    }
}
