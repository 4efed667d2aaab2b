/*
 * Declares asynchronous user operations: authenticating by username and password, and retrieving a
 * sequence of users.
 */
using Horizon.Recording.WebAPI.ViewModels;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;

namespace Horizon.Recording.WebAPI.Services
{
    public interface IUserService
    {
        Task<User> Authenticate(string username, string password);
        Task<IEnumerable<User>> GetAll();
    }
}
