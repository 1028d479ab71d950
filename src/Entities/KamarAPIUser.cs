/*
 * Holds a username and password as plain settable strings.
 */
namespace torveDex.Entities
{
    public class KamarAPIUser
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
