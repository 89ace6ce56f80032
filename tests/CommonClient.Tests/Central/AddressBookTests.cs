/*
 * Checks the address book calls of UserClient: folders and computers are added, renamed, listed,
 * looked up by remote support id and deleted, once for a plain user and once for a user signed in
 * with the administration key. A second test pins down that folders are compared by Id alone,
 * whatever their names or runtime types.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CentralizedAPI.Models;
using CentralizedAPI.Responses;
using Common.Client;
using Xunit;

namespace CommonClient.Tests.Central
{
    [Collection("servers")]
    public class AddressBookTests
    {
        public AddressBookTests(Servers servers)
        {
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData(Servers.AdministrationKey, true)]
        public async Task ComputersAndFoldersAreAddedEditedListedAndDeleted(string subscriptionKey, bool isAdministrator)
        {
            // A null key signs in without a subscription, so the user is not in administration
            // mode; the administration key turns that mode on.
            await Servers.SignInNewUser("grace", subscriptionKey);
            Assert.Equal(isAdministrator, UserClient.IsAdministrationMode);

            var folder = await UserClient.AddOrEditUserComputerFolder(new UserComputerFolderResponse { Name = "Office" });
            var desk = await UserClient.AddOrEditUserComputerAsync(new UserComputerResponse { RemoteSupportId = "111111111", Name = "Desk", FolderId = folder.Id });
            var laptop = await UserClient.AddOrEditUserComputerAsync(new UserComputerResponse { RemoteSupportId = "222222222", Name = "Laptop" });
            Assert.Equal("Office", desk.FolderName);

            laptop.Name = "Old laptop";
            Assert.Equal("Old laptop", (await UserClient.AddOrEditUserComputerAsync(laptop)).Name);
            folder.Name = "Head office";
            // Passing back an object with an existing Id edits it: the folder keeps its Id instead
            // of getting a new one.
            Assert.Equal(folder.Id, (await UserClient.AddOrEditUserComputerFolder(folder)).Id);

            var book = await UserClient.GetUserComputersAsync();
            Assert.Equal(new[] { "Desk", "Old laptop" }, book.UserComputers.Select(c => c.Name).OrderBy(n => n));
            Assert.Equal("Head office", Assert.Single(book.UserComputerFolders).Name);
            Assert.Equal("Head office", (await UserClient.GetUserComputerAsync("111111111")).FolderName);

            Assert.True(await UserClient.DeleteUserComputerAsync(laptop.UserComputerId));
            // A second delete of the same computer returns false, as nothing is left to delete.
            Assert.False(await UserClient.DeleteUserComputerAsync(laptop.UserComputerId));
            Assert.Null(await UserClient.GetUserComputerAsync("222222222"));

            // A folder that still holds the desk computer is refused deletion without the force
            // flag; that refusal is asserted for the plain user only.
            if (!isAdministrator)
            {
                Assert.Equal("FolderNotEmpty", (await UserClient.DeleteUserComputerFolder(folder.Id)).type);
            }

            // With the second argument true, the folder is deleted together with the computer in
            // it, leaving the book empty.
            Assert.Equal(string.Empty, (await UserClient.DeleteUserComputerFolder(folder.Id, true)).type);
            book = await UserClient.GetUserComputersAsync();
            Assert.Empty(book.UserComputers);
            Assert.Empty(book.UserComputerFolders);
        }

        [Fact]
        public void FoldersAreTheSameWhenTheirIdsAre()
        {
            // The comparer looks only at Id: the response object with Id 1 counts as a duplicate
            // of the first folder despite its other name, so the set keeps Ids 1 and 2.
            var folders = new HashSet<UserComputerFolder>(new UserComputerFolderComparer())
            {
                new UserComputerFolder { Id = 1, Name = "A" },
                new UserComputerFolderResponse { Id = 1, Name = "B" },
                new UserComputerFolder { Id = 2, Name = "A" }
            };
            Assert.Equal(new[] { 1, 2 }, folders.Select(f => f.Id));
        }
    }
}
