/*
 * Exercises DocuSignTokenProvider's caching through a stub request delegate that counts calls and
 * returns whatever the swappable respond function builds. Tests reassign respond or
 * integrationUser between calls, then check the request count or object identity to see when
 * tokens are reused, renewed or dropped.
 */
using System;
using DocuSignVaultApp;
using Xunit;

public class TokenProviderTests
{
	int requests;
	string integrationUser = "user";
	Func<string, DocuSignTokens> respond = id => Token(3600);
	readonly DocuSignTokenProvider provider;

	public TokenProviderTests()
	{
		// Both lambdas read the fields at call time, so a test's later reassignments change what
		// the provider sees.
		provider = new DocuSignTokenProvider(id => { requests++; return respond(id); }, () => integrationUser);
	}

	static DocuSignTokens Token(int seconds) =>
		new DocuSignTokens { AccessToken = "token", ExpirationTime = DateTime.UtcNow.AddSeconds(seconds) };

	[Theory]
	[InlineData(1900, "user", 1)]
	[InlineData(1900, "USER", 1)]
	[InlineData(1700, "user", 2)]
	[InlineData(1900, "other", 2)]
	public void Integration_tokens_are_reused_for_the_same_user_until_1800_seconds_remain(int seconds, string secondUser, int expectedRequests)
	{
		// With 1900 seconds left the token stays above 1800, so the second call reuses it; with
		// 1700 it is fetched again.
		respond = id => Token(seconds);
		var first = provider.GetIntegrationTokens();
		integrationUser = secondUser;
		var second = provider.GetIntegrationTokens();
		Assert.Equal(expectedRequests, requests);
		Assert.Equal(expectedRequests == 1, ReferenceEquals(first, second));
	}

	[Theory]
	[InlineData(200, true)]
	[InlineData(100, true)]
	[InlineData(200, false)]
	[InlineData(100, false)]
	public void Failed_renewal_falls_back_to_current_tokens_only_with_over_120_seconds_left(int secondsLeft, bool requestThrows)
	{
		var current = provider.GetIntegrationTokens();
		current.ExpirationTime = DateTime.UtcNow.AddSeconds(secondsLeft);
		var unusable = Token(60);
		respond = id => requestThrows ? throw new InvalidOperationException() : unusable;
		Func<DocuSignTokens> get = provider.GetIntegrationTokens;
		// At 200 seconds the current token beats a failing or 60-second renewal; at 100 the
		// exception surfaces or the short token comes back.
		if (secondsLeft > DocuSignTokenProvider.MinimumValiditySeconds)
			Assert.Same(current, get());
		else if (requestThrows)
			Assert.Throws<InvalidOperationException>(get);
		else
			Assert.Same(unusable, get());
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void Reset_clears_the_cache_and_a_request_spanning_it_is_not_stored(bool userTokens)
	{
		Func<DocuSignTokens> get = userTokens ? () => provider.GetUserTokens("someone") : provider.GetIntegrationTokens;
		get();
		provider.Reset();
		// Resetting during the request means this token is returned but not cached, so the next
		// get makes the third request.
		respond = id => { provider.Reset(); return Token(3600); };
		Assert.Equal("token", get().AccessToken);
		respond = id => Token(3600);
		get();
		Assert.Equal(3, requests);
	}

	[Theory]
	[InlineData("ALICE", 600, 1)]
	[InlineData("bob", 600, 2)]
	[InlineData("alice", 100, 2)]
	public void User_tokens_are_cached_per_user_ignoring_case_until_120_seconds_remain(string secondUser, int seconds, int expectedRequests)
	{
		respond = id => Token(seconds);
		provider.GetUserTokens("alice");
		provider.GetUserTokens(secondUser);
		Assert.Equal(expectedRequests, requests);
	}

	[Fact]
	public void User_tokens_need_a_user_ID()
	{
		Assert.Throws<ArgumentException>(() => provider.GetUserTokens(""));
		// No request shows the ID is checked before the delegate runs.
		Assert.Equal(0, requests);
	}
}
