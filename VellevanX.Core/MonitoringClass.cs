/*
 * Counts service activity in one process-wide table of named 64-bit counters. Every public
 * recorder method forwards to Add, which keys the counter by the calling method's own name, so
 * each method owns exactly one counter. The ...Call and ...SuccessCall methods add 1, and the
 * ...ResponseTime methods add the ticks they are given. The table is static and shared by all
 * instances, while the start timestamp behind ElapsedTicks belongs to each instance.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;

namespace VellevanX.Core
{
    /// <summary>
    /// The services' performance counters: calls, successful calls and the response time (in
    /// QueryPerformanceCounter ticks) of each service, kept for the life of the application.
    /// </summary>
    public class MonitoringClass
    {
        /// <summary>
        /// A reference box around the count. Interlocked.Add needs a ref to a variable, and a field
        /// of a heap object can be passed by ref where a dictionary value cannot.
        /// </summary>
        private class Counter
        {
            public long Value;
        }

        /// <summary>
        /// Static, so every MonitoringClass instance adds to the same counters. The keys are method
        /// names, so renaming a recorder method changes the key its counts go under.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Counter> counters = new ConcurrentDictionary<string, Counter>();

        /// <summary>
        /// The compiler fills name with the caller's member name, so each recorder's counts land
        /// under its own method name. Passing name explicitly overrides that.
        /// </summary>
        private static void Add(long amount, [CallerMemberName] string name = null)
        {
            // GetOrAdd creates the Counter on first use of a name. If two threads race,
            // ConcurrentDictionary keeps one Counter and returns it to both, so both adds land on
            // the same count. Interlocked.Add wraps around on overflow rather than throwing.
            Interlocked.Add(ref counters.GetOrAdd(name, n => new Counter()).Value, amount);
        }

        /// <summary>
        /// Each operation has up to three counters. For example, two calls timed at 1500 and 2500
        /// ticks with one success leave AccountPaymentOptionCall at 2,
        /// AccountPaymentOptionResponseTime at 4000 and AccountPaymentOptionSuccessCall at 1, so
        /// the mean time per call is 4000 / 2 = 2000 ticks.
        /// </summary>
        public void AccountPaymentOptionCall() { Add(1); }
        /// <summary>
        /// ticks is added as given, so a negative value lowers the total. The unit named in the
        /// summary is the Stopwatch timestamp tick, 1 / Stopwatch.Frequency seconds, the same unit
        /// ElapsedTicks returns.
        /// </summary>
        public void AccountPaymentOptionResponseTime(long ticks) { Add(ticks); }
        public void AccountPaymentOptionSuccessCall() { Add(1); }
        public void AccountShoppingCartCall() { Add(1); }
        public void AccountShoppingCartResponseTime(long ticks) { Add(ticks); }
        public void AccountShoppingCartSuccessCall() { Add(1); }
        public void AddressPageCall() { Add(1); }
        public void AddressPageResponseTime(long ticks) { Add(ticks); }
        public void AddressPageSuccessCall() { Add(1); }
        /// <summary>
        /// ErrorPageCall has no response-time or success counterpart, and neither does
        /// ProjectViewCall below; only their call counts are kept.
        /// </summary>
        public void ErrorPageCall() { Add(1); }
        public void GiftCardPageCall() { Add(1); }
        public void GiftCardPageResponseTime(long ticks) { Add(ticks); }
        public void GiftCardPageSuccessCall() { Add(1); }
        public void ImageUploadCall() { Add(1); }
        public void ImageUploadCheckCall() { Add(1); }
        public void ImageUploadCheckResponseTime(long ticks) { Add(ticks); }
        public void ImageUploadCheckSuccessCall() { Add(1); }
        public void ImageUploadResponseTime(long ticks) { Add(ticks); }
        public void ImageUploadSuccessCall() { Add(1); }
        public void OrderPageCall() { Add(1); }
        public void OrderPageResponseTime(long ticks) { Add(ticks); }
        public void OrderPageSuccessCall() { Add(1); }
        public void OrderPrintsPageCall() { Add(1); }
        public void OrderPrintsPageResponseTime(long ticks) { Add(ticks); }
        public void OrderPrintsPageSuccessCall() { Add(1); }
        public void ProjectCheckCall() { Add(1); }
        public void ProjectCheckResponseTime(long ticks) { Add(ticks); }
        public void ProjectCheckSuccessCall() { Add(1); }
        public void ProjectCollaborationAcceptRequestCall() { Add(1); }
        public void ProjectCollaborationAcceptRequestResponseTime(long ticks) { Add(ticks); }
        public void ProjectCollaborationAcceptRequestSuccessCall() { Add(1); }
        public void ProjectCollaborationRequestCall() { Add(1); }
        public void ProjectCollaborationRequestResponseTime(long ticks) { Add(ticks); }
        public void ProjectCollaborationRequestSuccessCall() { Add(1); }
        public void ProjectCollaborationTeamDeleteCall() { Add(1); }
        public void ProjectCollaborationTeamDeleteResponseTime(long ticks) { Add(ticks); }
        public void ProjectCollaborationTeamDeleteSuccessCall() { Add(1); }
        public void ProjectCollaborationTeamEditCall() { Add(1); }
        public void ProjectCollaborationTeamEditResponseTime(long ticks) { Add(ticks); }
        public void ProjectCollaborationTeamEditSuccessCall() { Add(1); }
        public void ProjectCollaborationTeamListCall() { Add(1); }
        public void ProjectCollaborationTeamListResponseTime(long ticks) { Add(ticks); }
        public void ProjectCollaborationTeamListSuccessCall() { Add(1); }
        public void ProjectGetPublishedUserProjectCall() { Add(1); }
        public void ProjectGetPublishedUserProjectResponseTime(long ticks) { Add(ticks); }
        public void ProjectGetPublishedUserProjectSuccessCall() { Add(1); }
        public void ProjectGetUserProjectStorePricingCall() { Add(1); }
        public void ProjectGetUserProjectStorePricingResponseTime(long ticks) { Add(ticks); }
        public void ProjectGetUserProjectStorePricingSuccessCall() { Add(1); }
        public void ProjectPublishCall() { Add(1); }
        public void ProjectPublishListCall() { Add(1); }
        public void ProjectPublishListResponseTime(long ticks) { Add(ticks); }
        public void ProjectPublishListSuccessCall() { Add(1); }
        public void ProjectPublishResponseTime(long ticks) { Add(ticks); }
        public void ProjectPublishSuccessCall() { Add(1); }
        public void ProjectRecoverCall() { Add(1); }
        public void ProjectRecoverResponseTime(long ticks) { Add(ticks); }
        public void ProjectRecoverSuccessCall() { Add(1); }
        public void ProjectSectionCheckinCall() { Add(1); }
        public void ProjectSectionCheckinResponseTime(long ticks) { Add(ticks); }
        public void ProjectSectionCheckinSuccessCall() { Add(1); }
        public void ProjectSectionCheckoutCall() { Add(1); }
        public void ProjectSectionCheckoutListCall() { Add(1); }
        public void ProjectSectionCheckoutListResponseTime(long ticks) { Add(ticks); }
        public void ProjectSectionCheckoutListSuccessCall() { Add(1); }
        public void ProjectSectionCheckoutResponseTime(long ticks) { Add(ticks); }
        public void ProjectSectionCheckoutSuccessCall() { Add(1); }
        public void ProjectShareCall() { Add(1); }
        public void ProjectShareHistoryCall() { Add(1); }
        public void ProjectShareHistoryResponseTime(long ticks) { Add(ticks); }
        public void ProjectShareHistorySuccessCall() { Add(1); }
        public void ProjectShareListCall() { Add(1); }
        public void ProjectShareListResponseTime(long ticks) { Add(ticks); }
        public void ProjectShareListSuccessCall() { Add(1); }
        public void ProjectShareResponseTime(long ticks) { Add(ticks); }
        public void ProjectShareSuccessCall() { Add(1); }
        public void ProjectThumbnailUploadCall() { Add(1); }
        public void ProjectThumbnailUploadResponseTime(long ticks) { Add(ticks); }
        public void ProjectThumbnailUploadSuccessCall() { Add(1); }
        public void ProjectUnPublishCall() { Add(1); }
        public void ProjectUnPublishResponseTime(long ticks) { Add(ticks); }
        public void ProjectUnPublishSuccessCall() { Add(1); }
        public void ProjectUploadCall() { Add(1); }
        public void ProjectUploadResponseTime(long ticks) { Add(ticks); }
        public void ProjectUploadSuccessCall() { Add(1); }
        public void ProjectViewCall() { Add(1); }

        /// <summary>
        /// Taken when the instance is constructed, so ElapsedTicks measures from each instance's
        /// creation, not from the first count in the shared table. Two seconds read as 2 *
        /// Stopwatch.Frequency.
        /// </summary>
        private readonly long started = System.Diagnostics.Stopwatch.GetTimestamp();

        /// <summary>The ticks since this counter set was made.</summary>
        public long ElapsedTicks() { return System.Diagnostics.Stopwatch.GetTimestamp() - started; }
    }
}
