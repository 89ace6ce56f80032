/*
 * Bundles a user's computers and their folders into one response, both exposed as IEnumerable
 * sequences.
 */
using System.Collections.Generic;

namespace CentralizedAPI.Responses
{
    public class UserComputersAndFoldersResponse
    {
        public IEnumerable<UserComputerResponse> UserComputers { get; set; }
        public IEnumerable<UserComputerFolderResponse> UserComputerFolders { get; set; }
    }
}
