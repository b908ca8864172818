/*
 * API view of a user, copying the display name and both account numbers from UserSettings.
 */
#region Using Directives


using FolderMonitor.Configuration.Models;

#endregion

namespace FolderMonitor.API.Models
{
    public class User
    {
        public User() : this((UserSettings)null)
        { }

        public User(UserSettings user)
        {
            // CustomerNumber feeds CustomerAccountNumber; without a user both numbers are 0 and
            // DisplayName is null.
            CustomerAccountNumber   = user?.CustomerNumber  ?? 0;
            DisplayName             = user?.DisplayName;
            AccountNumber           = user?.AccountNumber   ?? 0;
        }

        public int CustomerAccountNumber
        { get; set; }
        
        public string DisplayName
        { get; set; }

        public int AccountNumber 
        { get; set; }
    }
}
