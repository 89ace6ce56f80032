using CentralizedAPI.Models;

namespace CentralizedAPI.Responses
{
    /// <summary>
    /// The folder model as the API sends and receives it.
    /// </summary>
    public class UserComputerFolderResponse : UserComputerFolder
    {
    }
}
