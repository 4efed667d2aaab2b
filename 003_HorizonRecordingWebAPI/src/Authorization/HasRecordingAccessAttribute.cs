/*
 * Marks an action with a privilege code: the framework builds HasRecordingAccessFilter through
 * dependency injection and passes that code to it from Arguments as a constructor argument.
 */
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;

namespace Horizon.Recording.WebAPI.Authorization
{
    public class HasRecordingAccessAttribute : TypeFilterAttribute
    {
        public HasRecordingAccessAttribute(PrivilegeCode privilege) :
            base(typeof(HasRecordingAccessFilter))
        {
            Arguments = new object[] { privilege };
        }
    }
}
