using System;

namespace LanriNia.Models.HttpRequestWrapper;

/// <summary>
/// Selects how a request wrapper throttles itself from fixed limits or from rate-limit response
/// headers; None applies no throttling.
/// </summary>
public enum HttpRequestWrapperRateLimitType
{
    None,
	PredeterminedRemainingRequestsAndWaitTime,
	RemainingRequestsHeaderCheck,
	RemainingRequestsHeaderCheckAndWaitTimeHeaderCheck,

	/// <summary>
	/// This option allows for check of remaining requests header, but will instead of waiting the duration specified in the
	/// wait time header check, call a provided delegate/func that returns an int representing how long to wait before continuing.
	/// This is useful for cases where we have to use the async/thread sleep in seperate code, but can't use the await/sleep
	/// code.
	/// </summary>
	RemainingRequestsHeaderCheckAndExternalWaitHandler
}
