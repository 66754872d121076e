using Dorlatix.Core.Api;
using Dorlatix.Core.Translation;

namespace Dorlatix.Tests.Translation;

public class TranslationCredentialTests
{
    const string Token = "eyJhbGciOi.eyJzdWIiOi.c2ln";
    const string Key = "sk-test-0123456789abcdef";
    static readonly AccountSnapshot Unpaid = new("acct", Trial: true, Byok: false, ByokExpires: null, SecondsRemaining: 0, Plan: "trial");
    static readonly AccountSnapshot OwnKey = Unpaid with { Byok = true };

    [Fact]
    public void Resolve_refuses_no_credential_a_key_alone_and_a_key_the_account_may_not_use()
    {
        Assert.StartsWith("No credential", TranslationCredential.Resolve(" ", null, null, useKey: true).Refusal);
        Assert.StartsWith("An OpenAI key alone", TranslationCredential.Resolve(null, Key, OwnKey, useKey: true).Refusal);
        Assert.StartsWith("This Dorlatix account cannot", TranslationCredential.Resolve(Token, Key, Unpaid, useKey: false, keyRequested: true).Refusal);
    }

    [Fact]
    public void Resolve_uses_the_key_only_for_an_account_that_may_and_asks_for_it()
    {
        Assert.Equal(new TranslationCredential.OpenAiKey(Key), TranslationCredential.Resolve(Token, Key, OwnKey, useKey: true).Credential);
        Assert.Equal(new TranslationCredential.DorlatixToken(Token), TranslationCredential.Resolve(Token, Key, OwnKey, useKey: false).Credential);
        Assert.Equal(new TranslationCredential.DorlatixToken(Token), TranslationCredential.Resolve(Token, Key, Unpaid, useKey: true).Credential);
    }
}
