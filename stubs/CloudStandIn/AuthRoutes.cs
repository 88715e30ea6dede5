using Microsoft.AspNetCore.Identity;
using TelriRix.Application.DTOs;
using TelriRix.Infrastructure.Data;

namespace TelriRix.CloudStandIn;

/// <summary>
/// auth/*: a plain stand-in for the cloud's account routes on ASP.NET Identity. No mail is sent:
/// a password reset token is written to the log instead, and e-mail confirmation is not required.
/// </summary>
public static class AuthRoutes
{
    public static void Map(RouteGroupBuilder api, RouteGroupBuilder authorized)
    {
        api.MapPost("auth/register", async (DesktopRegisterRequestDto dto, UserManager<ApplicationUser> users) =>
        {
            var email = dto.Email.Trim();
            var user = new ApplicationUser
            {
                UserName = email,
                Email = email,
                FirstName = dto.FirstName,
                LastName = dto.LastName,
                Organisation = dto.Organisation
            };
            var result = await users.CreateAsync(user, dto.Password);
            return result.Succeeded
                ? Results.Ok(DesktopOperationResponseDto.Ok("Account created. You can sign in now."))
                : Results.BadRequest(Fail("registration_failed", result));
        });

        api.MapPost("auth/login", async (DesktopAuthRequestDto dto, UserManager<ApplicationUser> users, DesktopTokenService tokens) =>
        {
            var user = await CheckPasswordAsync(users, dto.Email, dto.Password);
            if (user is null)
                return Results.Json(DesktopOperationResponseDto.Fail("invalid_credentials", "Email or password is incorrect."), statusCode: 401);

            var (issued, denial) = await tokens.SignInAsync(user, dto.DeviceId, dto.DeviceName);
            return issued is not null ? Results.Ok(issued) : Results.Json(denial, statusCode: 403);
        });

        api.MapPost("auth/refresh", async (DesktopRefreshRequestDto dto, DesktopTokenService tokens) =>
        {
            var issued = await tokens.RefreshAsync(dto.RefreshToken, dto.DeviceId);
            return issued is not null
                ? Results.Ok(issued)
                : Results.Json(DesktopOperationResponseDto.Fail("invalid_refresh_token", "Sign in again."), statusCode: 401);
        });

        authorized.MapPost("auth/logout", async (HttpContext http, DesktopTokenService tokens) =>
        {
            await tokens.EndSessionAsync(http.Caller(), "logout");
            return Results.Ok(DesktopOperationResponseDto.Ok());
        }).WithMetadata(new SeatNotRequired());

        api.MapPost("auth/forgot-password", async (DesktopForgotPasswordRequestDto dto, UserManager<ApplicationUser> users, ILogger<DesktopTokenService> logger) =>
        {
            var user = await users.FindByEmailAsync(dto.Email.Trim());
            if (user is not null)
            {
                var token = await users.GeneratePasswordResetTokenAsync(user);
                logger.LogWarning("Password reset token for {Email} (the stand-in sends no mail): {Token}", user.Email, token);
            }

            // The same answer whether or not the account exists.
            return Results.Ok(DesktopOperationResponseDto.Ok("If the account exists, a reset token has been issued."));
        });

        api.MapPost("auth/reset-password", async (DesktopResetPasswordRequestDto dto, UserManager<ApplicationUser> users) =>
        {
            var user = await users.FindByEmailAsync(dto.Email.Trim());
            if (user is null)
                return Results.BadRequest(DesktopOperationResponseDto.Fail("reset_password_failed", "Invalid token."));

            var result = await users.ResetPasswordAsync(user, dto.Token, dto.Password);
            return result.Succeeded
                ? Results.Ok(DesktopOperationResponseDto.Ok("Password reset."))
                : Results.BadRequest(Fail("reset_password_failed", result));
        });

        authorized.MapPost("auth/change-password", async (DesktopChangePasswordRequestDto dto, HttpContext http, UserManager<ApplicationUser> users) =>
        {
            var user = await users.FindByIdAsync(http.Caller().UserId);
            if (user is null)
                return Results.Unauthorized();

            var result = await users.ChangePasswordAsync(user, dto.CurrentPassword, dto.NewPassword);
            return result.Succeeded
                ? Results.Ok(DesktopOperationResponseDto.Ok("Password changed."))
                : Results.BadRequest(Fail("change_password_failed", result));
        });

        api.MapPost("auth/resend-confirmation", (DesktopResendConfirmationRequestDto _) =>
            Results.Ok(DesktopOperationResponseDto.Ok("The stand-in does not require e-mail confirmation.")));
    }

    /// <summary>
    /// The account when the password is right; counts failures toward Identity's lockout.
    /// </summary>
    public static async Task<ApplicationUser?> CheckPasswordAsync(UserManager<ApplicationUser> users, string email, string password)
    {
        var user = await users.FindByEmailAsync(email.Trim());
        if (user is null || await users.IsLockedOutAsync(user))
            return null;

        if (!await users.CheckPasswordAsync(user, password))
        {
            await users.AccessFailedAsync(user);
            return null;
        }

        await users.ResetAccessFailedCountAsync(user);
        return user;
    }

    private static DesktopOperationResponseDto Fail(string code, IdentityResult result)
        => DesktopOperationResponseDto.Fail(code, string.Join(" ", result.Errors.Select(e => e.Description)));
}
