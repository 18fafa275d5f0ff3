/*
 * Records what one authorization code is bound to: user, client, redirect URI, PKCE challenge and
 * method, scope, and UTC creation and expiry times.
 */
using System;

namespace Selvano.ProcessAnalyzer.Service.Auth;

public class AuthorizationCodeInfo
{
	public string Username { get; set; }
	public int UserId { get; set; }
	public string ClientId { get; set; }
	public string RedirectUri { get; set; }
	public string CodeChallenge { get; set; }
	public string CodeChallengeMethod { get; set; }
	public string Scope { get; set; }
	public DateTime CreatedAt { get; set; }
	public DateTime ExpiresAt { get; set; }
}
