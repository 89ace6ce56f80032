namespace CentralizedAPI.Models
{
    /// <summary>
    /// A folder of a user's address book; computers point to it through their FolderId.
    /// </summary>
    public class UserComputerFolder
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
