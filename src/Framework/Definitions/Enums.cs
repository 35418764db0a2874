namespace Framework.Definitions
{
    public enum SuccessEnum { Failure = 0, Success = 1, Yes = 2 }

    public enum MWResponseEnum { Approved = 0, SystemMalfunction = 96 }

    public enum BalanceValidationMethodEnum { FailOnNotFound = 1, CheckLimitOnNotFound = 2 }

    /// <summary>Invoice Cloud order states: New and PartiallyPaid can still be paid.</summary>
    public enum OrderPaymentStatus { New = 0, Paid = 1, Cancelled = 2, Expired = 3, Rejected = 4, PartiallyPaid = 5 }
}
