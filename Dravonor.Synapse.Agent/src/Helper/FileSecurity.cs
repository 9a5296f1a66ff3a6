/*
 * Windows ACL helpers for directories. SetLogAcl grants the built-in Users group modify rights on
 * a folder and on everything created below it. HasWritePermission reads a folder's rules to decide
 * whether Write is allowed and not denied.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Dravonor.Synapse.Win32;

namespace Dravonor.Synapse.Agent.Helper
{
	internal static class FileSecurity
	{
		/// <summary>
		/// Sets the ACE on a directory to allow users to create and delete files
		/// </summary>
		public static bool SetLogAcl(string directory, PropagationFlags inheritanceFlag = PropagationFlags.NoPropagateInherit)
		{
			FileSystemRights flags = FileSystemRights.Modify | FileSystemRights.Synchronize;
				SID usersSID = new SID(WellKnownSidType.BuiltinUsersSid);
			// The first rule covers only the directory itself; Set replaces any existing allow
			// rules for Users with it.
			var ac = new FileSystemAccessRule(usersSID.Name, flags, InheritanceFlags.None, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
			var directoryInfo = new DirectoryInfo(directory);
			var securityRules = directoryInfo.GetAccessControl(AccessControlSections.Access);
			var changed = false;

			securityRules.ModifyAccessRule(AccessControlModification.Set, ac, out changed);
			// Returning false here leaves the directory's ACL unwritten, since SetAccessControl
			// runs only after both rules report a change.
			if (!changed) return false;

			var inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
			// The second rule is inherit-only, so it applies to child folders and files and not to
			// the directory itself.
			ac = new FileSystemAccessRule(usersSID.Name, flags, inheritance, PropagationFlags.InheritOnly, AccessControlType.Allow);
			changed = false;
			securityRules.ModifyAccessRule(AccessControlModification.Add, ac, out changed);
			if (!changed) return false;

			directoryInfo.SetAccessControl(securityRules);
			return true;
		}

		public static bool HasWritePermission(string path)
		{
			bool writeAllow = false;
			bool writeDeny = false;
			DirectorySecurity accessControlList;
			try
			{
				accessControlList = Directory.GetAccessControl(path);
			}
			catch (System.PlatformNotSupportedException)
			{
				// Mono keeps no ACLs: the folder is taken as writable.
				return true;
			}
			if (accessControlList == null)
				return false;
			// Rules of every identity are read as SIDs, inherited ones included, not only those of
			// the current user.
			var accessRules = accessControlList.GetAccessRules(true, true, typeof(SecurityIdentifier));

			foreach (FileSystemAccessRule rule in accessRules)
			{
				// A rule counts only when its rights include every bit of Write.
				if ((FileSystemRights.Write & rule.FileSystemRights) != FileSystemRights.Write)
					continue;

				// A single deny rule outweighs any number of allow rules.
				if (rule.AccessControlType == AccessControlType.Allow)
					writeAllow = true;
				else if (rule.AccessControlType == AccessControlType.Deny)
					writeDeny = true;
			}

			// Context: https://stackoverflow.com/questions/1410127/c-sharp-test-if-user-has-write-access-to-a-folder/21996345#21996345
			return writeAllow && !writeDeny;
		}
	}
}
