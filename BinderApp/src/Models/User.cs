/*
 * Holds a user's name, password and email as plain properties.
 */
namespace BinderApp.Models
{
    public class User
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Email { get; set; }

    }
}
