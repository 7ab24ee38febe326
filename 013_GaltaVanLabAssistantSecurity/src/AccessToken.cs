/*
 * Holds a user's id together with the ids of that user's groups, and answers whether a given id
 * matches either. GetGroupIds hands out a shallow copy of the groups, while InternalGetGroupIds
 * returns the stored array itself.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	[Serializable()]
	public class AccessToken
	{
		private UserId	userId;
		private UserId[]	groupIds;

		public AccessToken(UserId userId, UserId[] groupIds)
		{
			this.userId = userId;
			this.groupIds = groupIds;
		}

		public UserId UserId
		{
			get
			{
				return userId;
			}
		}

		// The caller should not change this array.
		internal UserId[] InternalGetGroupIds()
		{
			return groupIds;
		}

		public UserId[] GetGroupIds()
		{
			return (UserId[])groupIds.Clone();
		}

		public bool IsIncludedIn(UserId userOrGroup)
		{
			if(userOrGroup == userId)
				return true;

			for(int i = 0; i < groupIds.Length; i++)
			{
				if(userOrGroup == groupIds[i])
					return true;
			}

			return false;
		}
	}
}
