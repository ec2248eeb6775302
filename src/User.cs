/*
 * A package server account, as returned for owners and for the signed-in user.
 */
namespace Yak
{
    public class User
    {
        public string Name { get; set; }

        public string Email { get; set; }

        public override string ToString()
        {
            return Name + " <" + Email + ">";
        }
    }
}
