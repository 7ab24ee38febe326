/*
 * Checks whether a Windows account can modify a folder and, if it cannot, asks the user through
 * UpdateFolderSecurityForm whether to continue as is or to restrict the folder's ACL to that
 * account plus Administrators and SYSTEM; it also grants an account the service logon right
 * through the native LSA policy API. UpdateFolderSecurity works only with managed
 * DirectorySecurity objects. AddServicePrivilege opens a local LSA policy handle and passes the
 * account's binary SID and an LSA_UNICODE_STRING built by InitLsaString, which FreeLsaString
 * releases after the call. Both methods report non-fatal failures as false and let exceptions that
 * ExceptionManager judges fatal propagate.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using GaltaVan.Util;
using GaltaVan.LabAssistant;

namespace EnterpriseManager
{

	internal static class FolderSecurityHelper
	{
		#region DllImports

		/// <summary>
		/// Mirrors the native LSA object attributes record field by field in order;
		/// AddServicePrivilege passes it zeroed, so Length and every pointer are zero.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct LSA_OBJECT_ATTRIBUTES
		{
			internal int Length;
			internal IntPtr RootDirectory;
			internal IntPtr ObjectName;
			internal int Attributes;
			internal IntPtr SecurityDescriptor;
			internal IntPtr SecurityQualityOfService; 
		} 

		/// <summary>
		/// Counted Unicode string in the layout LSA expects: Length and MaximumLength are byte
		/// counts, not character counts, and Buffer points to unmanaged UTF-16 memory that
		/// InitLsaString allocates and FreeLsaString releases.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)] 
		private struct LSA_UNICODE_STRING
		{
			internal UInt16 Length;
			internal UInt16 MaximumLength; 
			internal IntPtr Buffer;
		} 

        /// <summary>
        /// These access mask bits are requested together from LsaOpenPolicy; OR-ed they give 0x810.
        /// </summary>
        private const int POLICY_LOOKUP_NAMES = 0x00000800;
        private const int POLICY_CREATE_ACCOUNT = 0x00000010;
		/// <summary>
		/// LSA functions return an NTSTATUS, where zero means success.
		/// </summary>
		private const int STATUS_SUCCESS = 0;

		[DllImport("advapi32", CharSet=CharSet.Unicode, SetLastError=true)]
		/*
		 * See "[MS-LSAD] — v20080918: Local Security Authority (Domain Policy) Remote Protocol Specification" for more information.
		 * */
		private static extern Int32 LsaOpenPolicy(IntPtr SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, Int32 DesiredAccess, out IntPtr PolicyHandle);

		[DllImport("advapi32", CharSet=CharSet.Unicode, SetLastError=true)]
		/*
		 * See "[MS-LSAD] — v20080918: Local Security Authority (Domain Policy) Remote Protocol Specification" for more information.
		 * */
		private static extern Int32 LsaAddAccountRights(IntPtr PolicyHandle, Byte[] AccountSid, ref LSA_UNICODE_STRING UserRights, Int32 CountOfRights);
		
		#endregion DllImports


        /// <summary>
        /// Returns true when the account already has Modify, when the user chooses AddAccess, or
        /// after the restricted ACL has been written; returns false when the dialog is cancelled or
        /// a non-fatal exception occurs, such as an account name that cannot be mapped or a folder
        /// that cannot be read.
        /// </summary>
        internal static bool UpdateFolderSecurity( IWin32Window owner, string folderName, string userName )
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(folderName);
                DirectorySecurity ds = di.GetAccessControl();

                NTAccount account = new NTAccount( userName);
                
                // Comparing by SID matches rules however the account name was written.
                SecurityIdentifier sid = (SecurityIdentifier)account.Translate( typeof( SecurityIdentifier ) );
                FileSystemRights writeRights = FileSystemRights.Modify;

                bool hasWriteAccess = false;
                // Includes both explicit and inherited rules, each reported with its SID.
                AuthorizationRuleCollection rules =
                    ds.GetAccessRules(true, true, typeof(SecurityIdentifier));
                foreach( FileSystemAccessRule rule in rules )
                {
                    SecurityIdentifier ruleSid = (SecurityIdentifier)rule.IdentityReference.Translate( typeof( SecurityIdentifier ) );
                    if( ruleSid == sid )
                    {
                        if( rule.AccessControlType == AccessControlType.Allow )
                        {
                            // The rule must contain every Modify bit: FullControl passes, while a
                            // rule granting only ReadAndExecute fails the mask test and leaves
                            // hasWriteAccess unchanged.
                            if( (rule.FileSystemRights & writeRights ) == writeRights )
                                hasWriteAccess = true;
                        }
                        else
                        {
                            // If any of the write rights are not allowed, we should edit
                            // the existing permissions.
                            // Also note that if we find a Deny rule after Allow rule
                            // we set hasWriteAccess to false.
                            if( (rule.FileSystemRights & writeRights ) != 0 )
                            {
                                hasWriteAccess = false;
                                // Leaving the loop stops any later Allow rule from setting
                                // hasWriteAccess back to true, so one matching Deny decides the
                                // result.
                                break;
                            }
                        }
                    }
                }

                // Only in this case is the user asked; an account that already has Modify gets
                // true with no dialog.
                if( !hasWriteAccess )
                {
                    using( UpdateFolderSecurityForm dlg = new UpdateFolderSecurityForm() )
                    {
                        dlg.AccountName = userName;
                        // Any result other than OK returns false through the else branch.
                        if( dlg.ShowDialog( owner ) == DialogResult.OK )
                        {
                            switch( dlg.SecurityAction )
                            {
                                // Returns without touching the folder's ACL.
                                case FolderSecurityAction.AddAccess:
                                    return true;

                                case FolderSecurityAction.OnlyAllow:
                                    // We just write catch-all statements; if something fails we just
                                    // show a general message box instead of trying to find out what failed.

                                    ds.SetAccessRuleProtection(true, false);

                                    // The protection call above cuts inheritance from the parent
                                    // and discards the inherited entries, so afterwards the ACL
                                    // holds only the explicit rules plus those added below.
                                    bool modified;
                                    FileSystemAccessRule userAccessRule = new FileSystemAccessRule(sid,
                                        writeRights,
                                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                                        PropagationFlags.None,
                                        AccessControlType.Allow );
                                    // Set replaces any existing Allow rules for this SID with one
                                    // Modify rule reaching the folder, its subfolders and files,
                                    // while the Add calls below merge with whatever Administrators
                                    // and SYSTEM already have.
                                    ds.ModifyAccessRule(AccessControlModification.Set,
                                        userAccessRule, out modified);

                                    FileSystemAccessRule adminsAccessRule = new FileSystemAccessRule(
                                        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                                        FileSystemRights.FullControl,
                                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                                        PropagationFlags.None,
                                        AccessControlType.Allow);
                                    ds.ModifyAccessRule(AccessControlModification.Add,
                                        adminsAccessRule, out modified);

                                    FileSystemAccessRule systemAccessRule = new FileSystemAccessRule(
                                        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                                        FileSystemRights.FullControl,
                                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                                        PropagationFlags.None,
                                        AccessControlType.Allow);
                                    ds.ModifyAccessRule(AccessControlModification.Add,
                                        systemAccessRule, out modified);

                                    // Nothing is written to the folder until this call; if it
                                    // throws, the in-memory edits are dropped and the method
                                    // returns false.
                                    di.SetAccessControl(ds);
                                    
                                    // Falls through to the shared return true; any other
                                    // SecurityAction value also ends there with the ACL unchanged.
                                    break;
                            }
                        }
                        else
                            return false;
                    }
                }

                return true;
            }
            catch( Exception ex )
            {
                // Non-fatal exceptions are swallowed and reported as false; fatal ones are
                // rethrown unchanged.
                if( ExceptionManager.IsFatalException( ex ) )
                    throw;
            }
            
			return false;
        }

        /// <summary>
        /// Add the Service Logon privilege to the account.
        /// </summary>
        internal static bool AddServicePrivilege( string accountName )
        {
            try
            {
                NTAccount ntAccount = new NTAccount(accountName);
                SecurityIdentifier accountSid = (SecurityIdentifier)ntAccount.Translate( typeof( SecurityIdentifier ) );

                LSA_OBJECT_ATTRIBUTES objectAttributes = new LSA_OBJECT_ATTRIBUTES();
                IntPtr p;

                // A zero SystemName opens the policy on the local computer; a nonzero status skips
                // the rest and the method returns false.
                Int32 errorCode = LsaOpenPolicy(IntPtr.Zero, ref objectAttributes, POLICY_LOOKUP_NAMES | POLICY_CREATE_ACCOUNT, out p);
                if( errorCode == STATUS_SUCCESS )
                {
                    LSA_UNICODE_STRING privName;
                    // SeServiceLogonRight is the account right to log on as a service.
                    InitLsaString(out privName, "SeServiceLogonRight");

                    // LsaAddAccountRights takes the SID as raw bytes, so it is serialized to its
                    // binary form first.
                    byte[] sidBytes = new Byte[accountSid.BinaryLength];
                    accountSid.GetBinaryForm(sidBytes, 0);
                    
                    // The last argument is the count of rights in privName, here one.
                    int lsaRetValue = LsaAddAccountRights(p, sidBytes, ref privName, 1);

                    // Freed before the result is examined because the buffer came from unmanaged
                    // memory in InitLsaString.
                    FreeLsaString(ref privName);

                    return lsaRetValue == STATUS_SUCCESS;
                }
            }
            catch( Exception ex )
            {
                if( ExceptionManager.IsFatalException( ex ) )
                    throw;
            }

            return false;
        }

        private static void InitLsaString(out LSA_UNICODE_STRING pLsaString, string pwszString)
        {
            // The limit keeps byte lengths within UInt16: 0x7FFE characters give Length 0xFFFC and
            // MaximumLength 0xFFFE.
            if( pwszString == null || pwszString.Length > 0x7FFE )
                throw new ArgumentException("pwszString");

            int size = pwszString.Length;
            pLsaString.Buffer = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUni( pwszString );
            // Lengths are bytes at two per UTF-16 unit; for SeServiceLogonRight's 19 characters
            // Length is 38 and MaximumLength 40, covering the terminating null that
            // StringToCoTaskMemUni appends.
            pLsaString.Length = (UInt16)( size * 2 );
            pLsaString.MaximumLength = (UInt16)( ( size + 1 ) * 2 );
        }

        private static void FreeLsaString(ref LSA_UNICODE_STRING pLsaString)
        {
            // Zeroing Buffer after freeing makes a second call on the same struct do nothing.
            if( pLsaString.Buffer != System.IntPtr.Zero )
            {
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(
                    pLsaString.Buffer );
                pLsaString.Buffer = System.IntPtr.Zero;
            }
        }

	}
}
