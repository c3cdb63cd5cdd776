using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.GlobalExceptionFilter;

/// <summary>
/// Answers the project's own exceptions: not authorized 403, not found 404, invalid operation 400.
/// </summary>
public class ProjectExceptionFilter : IExceptionFilter
{
    /// <summary>
    /// Exceptions not matched here leave the context untouched, so later filters or the default
    /// error handling still see them.
    /// </summary>
    public void OnException(ExceptionContext context)
    {
        int? statusCode = context.Exception switch
        {
            OperationNotAuthorizedException => StatusCodes.Status403Forbidden,
            NotFoundException => StatusCodes.Status404NotFound,
            OperationValidationException => StatusCodes.Status400BadRequest,
            _ => null,
        };
        if (statusCode == null)
            return;
        // The body is always {"error": message}; marking the exception handled stops it from
        // propagating further.
        context.Result = new ObjectResult(new { error = context.Exception.Message }) { StatusCode = statusCode };
        context.ExceptionHandled = true;
    }
}

/// <summary>
/// Answered as 404 through NotFoundException.
/// </summary>
public class TeamNotFoundException() : NotFoundException("Team not found.");

/// <summary>
/// Answered as 400 through OperationValidationException.
/// </summary>
public class UserNotTeamMemberException() : OperationValidationException("The user is not a member of the team.");
