/*
 * Decides role-based authorization. Only the first requirement is considered, and it must be a
 * RolesAuthorizationRequirement or an ArgumentException is thrown. The requirement succeeds if the
 * user holds any role that Roles.GetRolesThatIncludeRole returns for any allowed role; otherwise
 * the context fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Zenrilin.Models;

namespace Zenrilin.Auth
{
	public class CustomAuthorizationHandler : IAuthorizationHandler
	{
		public Task HandleAsync(AuthorizationHandlerContext context)
		{
			ClaimsPrincipal user = context.User;

			RolesAuthorizationRequirement? requirement = context.Requirements.FirstOrDefault() as RolesAuthorizationRequirement;
			// An empty requirement list also ends up here, because FirstOrDefault yields null.
			if (requirement == null) throw new ArgumentException(nameof(context));

			bool hasRole = false;
			foreach (string allowedRole in requirement.AllowedRoles)
			{
				if (UserHasRole(user, allowedRole))
				{
					hasRole = true;
					break;
				}
			}

			if (hasRole)
			{
				context.Succeed(requirement);
			}
			else
			{
				context.Fail();
			}

			return Task.CompletedTask;
		}

		private static bool UserHasRole(ClaimsPrincipal user, string allowedRole)
		{
			// A user passes with any of the roles returned for the allowed role, not only with the
			// allowed role itself.
			IEnumerable<string> rolesThatIncludeTheAllowedRole = Roles.GetRolesThatIncludeRole(allowedRole);
			foreach (string candidateRole in rolesThatIncludeTheAllowedRole)
			{
				if (user.IsInRole(candidateRole))
					return true;
			}

			return false;
		}
	}
}
