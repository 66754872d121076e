using Dorlatix.Core.Api;
using Dorlatix.Core.Plans;

namespace Dorlatix.Tests.Plans;

public class PlanStartOutcomesTests
{
    [Fact]
    public void A_refused_payment_method_is_a_payment_failure_and_other_errors_plain_failures()
    {
        Assert.Equal(PlanStartOutcome.PaymentFailed, PlanStartOutcomes.From(new DorlatixApiException(402, "no_payment_method")));
        Assert.Equal(PlanStartOutcome.Failed, PlanStartOutcomes.From(new SignedOutException()));
        Assert.Equal("payment_failed", PlanStartOutcome.NeedsBankApproval.Properties("cap_card")["reason"]);
    }
}
