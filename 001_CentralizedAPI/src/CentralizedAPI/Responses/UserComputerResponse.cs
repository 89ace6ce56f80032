/*
 * Describes one computer in a user's list: its IDs, password, connection state, folder, owner,
 * visibility and wake-on-LAN details. A copy constructor lets one response be duplicated into
 * another.
 */
namespace CentralizedAPI.Responses
{
    public class UserComputerResponse
    {
        public int UserComputerId { get; set; }
        public string RemoteSupportId { get; set; }
        public int ComputerId { get; set; }
        public string Password { get; set; }
        public bool IsConnected { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public sbyte Visibility { get; set; }
        public bool IsShared { get; set; }
        public int UserId { get; set; }
        public bool IsUnattendedEnabled { get; set; }
        public int FolderId { get; set; }
        public bool IsWakeOnLanEnabled { get; set; }
        public string LastMacAddresses { get; set; }
        public string LastIpv4Address { get; set; }
        public string OwnerEmail { get; set; }
        public string FolderName { get; set; }

        /// <summary>
        /// Declaring the copy constructor removes the implicit parameterless one, so this restores
        /// it for new UserComputerResponse() and object initializers.
        /// </summary>
        public UserComputerResponse()
        {
        }

        /// <summary>
        /// Copies each listed property one by one, so a newly added property needs its own line
        /// here for the copy to carry it. Passing null throws a NullReferenceException on the first
        /// read.
        /// </summary>
        public UserComputerResponse(UserComputerResponse accountComputerResponse)
        {
            UserComputerId = accountComputerResponse.UserComputerId;
            Name = accountComputerResponse.Name;
            Description = accountComputerResponse.Description;
            Password = accountComputerResponse.Password;
            IsShared = accountComputerResponse.IsShared;
            FolderId = accountComputerResponse.FolderId;
            RemoteSupportId = accountComputerResponse.RemoteSupportId;
            IsConnected = accountComputerResponse.IsConnected;
            UserId = accountComputerResponse.UserId;
            IsUnattendedEnabled = accountComputerResponse.IsUnattendedEnabled;
            OwnerEmail = accountComputerResponse.OwnerEmail;
            FolderName = accountComputerResponse.FolderName;
            IsWakeOnLanEnabled = accountComputerResponse.IsWakeOnLanEnabled;
            LastIpv4Address = accountComputerResponse.LastIpv4Address;
            LastMacAddresses = accountComputerResponse.LastMacAddresses;
        }
    }
}
