/*
 * Treats two user computer folders as the same folder when their Id values match, and hashes by Id
 * to keep lookups consistent with that rule.
 */
using System.Collections.Generic;

namespace CentralizedAPI.Models
{
    public class UserComputerFolderComparer : IEqualityComparer<UserComputerFolder>
    {
        public bool Equals(UserComputerFolder x, UserComputerFolder y)
        {
            return x.Id == y.Id;
        }

        public int GetHashCode(UserComputerFolder obj)
        {
            return obj.Id.GetHashCode();
        }
    }
}
