/*
 * Issues bearer tokens to signed-in users and maps them back to an active user on later requests.
 * Open keeps each session in memory, keyed by HqHost.Sha of the token, for 12 hours, and Get
 * resolves it from the Authorization header.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace CalleLix.Hq;
public sealed class HqSessions{readonly ConcurrentDictionary<string,Session> _sessions=new();public string Open(HqUser u){var t=Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));_sessions[HqHost.Sha(t)]=new(u.Id,DateTime.UtcNow.AddHours(12));return t;}
/// <summary>
/// Only an exact, case-sensitive "Bearer " prefix is accepted. Unknown or expired tokens yield
/// null. The user is reloaded from the database on each call, so a deactivated user loses access
/// before the session expires.
/// </summary>
public HqUserView? Get(HttpContext http){var h=http.Request.Headers.Authorization.ToString();if(!h.StartsWith("Bearer ",StringComparison.Ordinal))return null;if(!_sessions.TryGetValue(HqHost.Sha(h[7..].Trim()),out var s)||s.Expires<DateTime.UtcNow)return null;var f=http.RequestServices.GetRequiredService<IDbContextFactory<HqDbContext>>();using var d=f.CreateDbContext();var u=d.Users.AsNoTracking().FirstOrDefault(x=>x.Id==s.UserId&&x.IsActive);return u is null?null:new(u.Id,u.Username,u.DisplayName,u.IsAdmin,u.BranchAccess);}
sealed record Session(Guid UserId,DateTime Expires); public sealed record HqUserView(Guid Id,string Username,string DisplayName,bool IsAdmin,string BranchAccess);}
