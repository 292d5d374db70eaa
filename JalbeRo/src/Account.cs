/*
 * Plain mutable record of one account; its strings start empty, never null, and its flags start
 * false.
 */
namespace JalbeRo
{
    public sealed class Account
    {
        public string Username = "";
        public string MpKey = "";
        public string Email = "";
        public bool DiscordLinked;
        public bool Free;
    }
}
