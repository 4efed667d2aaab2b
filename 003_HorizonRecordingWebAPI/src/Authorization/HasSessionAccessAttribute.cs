/*
 * Attribute that applies HasSessionAccessFilter to an action, passing the required privilege as
 * the filter's constructor argument.
 */
using Horizon.Recording.WebAPI.DB;
using Microsoft.AspNetCore.Mvc;

namespace Horizon.Recording.WebAPI.Authorization
{
    public class HasSessionAccessAttribute : TypeFilterAttribute
    {
        public HasSessionAccessAttribute(PrivilegeCode privilege) : base(typeof(HasSessionAccessFilter))
        {
            Arguments = [privilege];
        }
    }
}
