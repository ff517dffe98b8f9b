/*
 * Authenticates with a phone number and password, returning a string result asynchronously.
 */
using System.Threading.Tasks;

namespace PelsaRix.Client.Shared.Services
{
    public interface IUserService
    {
        Task<string> AuthenticateUser(string phonenumber,string password);
    }
}
