using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Agent.Core.Licensing;
using Agent.Core.Updating;
using Agent.Core.XMLCatalogs;
using Belrabex.Utilities;
using Belrabex.Utilities.BlackBoard;
using Belrabex.Utilities.Policy;

namespace Agent.Core.Policy
{
    using Policy = Belrabex.Utilities.Policy.Policy;

    /// <summary>
    /// Class used to listen to policy updates, and apply these to a policy in the BlackBoard
    /// </summary>
    public class PolicyWorker
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(PolicyWorker));

        private readonly UpdateWorker _updateWorker;
        private List<string> _userGroups;
        private readonly IBlackBoard _blackBoard;
        private PolicyWrapper _policyWrapper;
        private readonly XmlCatalogManager _xmlCatalogManager;

        private Policy _policy;
        private Timer _groupMembershipTimer;

        private IPolicySetting<TimeSpan> _refreshIntervalSetting;
        private RefreshIntervalSubscription _refreshIntervalSubscription;

        /// <summary>
        ///     Construct new instance of the policy worker.
        ///     If any of the inputs are null, defaults are used.
        /// </summary>
        /// <param name="updateWorker">The instance to listen to for policy updates.</param>
        /// <param name="blackBoard">The BlackBoard to store the policies in.</param>
        /// <param name="pw">The wrapper used to read policy settings.</param>
        /// <param name="xmlCatalogManager">The manager the current policy is read from.</param>
        /// <param name="licenseWorker">Not used.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PolicyWorker(UpdateWorker updateWorker = null, IBlackBoard blackBoard = null, PolicyWrapper pw = null, XmlCatalogManager xmlCatalogManager = null, LicenseWorker licenseWorker = null)
        {
            // Starts empty so that the first Start looks up the groups.
            _userGroups = new List<string>();
            _updateWorker = updateWorker ?? UpdateWorker.Instance;
            _blackBoard = blackBoard ?? BlackBoard.Instance;
            _policyWrapper = pw ?? new PolicyWrapper(_blackBoard);
            _xmlCatalogManager = xmlCatalogManager ?? XmlCatalogManager.Instance;
        }

        /// <summary>
        ///     Applies an updated policy to the BlackBoard for the current user groups.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandlePolicyUpdated(Policy policy)
        {
            // Kept, so that a change of the user's groups reapplies this policy.
            _policy = policy;
            policy.Apply(_blackBoard, _userGroups);
        }

        /// <summary>
        ///     Listens to refresh interval changes and recreates the group membership timer with the new period.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRefreshRateChanged(object sender, PolicyChangedEventArgs<TimeSpan> value)
        {
            if (_groupMembershipTimer != null)
            {
                _groupMembershipTimer.Dispose();
                /* Set to null due to Change() threw an exception about a disposed object. */
                _groupMembershipTimer = null;
            }

            // This constructor leaves the timer stopped (infinite due time and period), so nothing
            // fires until Change below.
            _groupMembershipTimer = new Timer(OnGroupMembershipTimerElapsed);
            // Due time and period are both the interval, so with 10 minutes the first group check
            // runs 10 minutes from now and then every 10 minutes.
            _groupMembershipTimer.Change(value.PolicySetting.GetValue(), value.PolicySetting.GetValue());
        }

        /// <summary>
        ///     Stops the worker, by unregistering from policy updates.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            if (_refreshIntervalSetting != null)
            {
                _refreshIntervalSetting.Unsubscribe(_refreshIntervalSubscription.OnIntervalChanged);
                _refreshIntervalSetting = null;
            }

            if (_groupMembershipTimer != null)
            {
                _groupMembershipTimer.Dispose();
            }

            _updateWorker.OnPolicyUpdated -= HandlePolicyUpdated;
        }

        /// <summary>
        ///     Starts the policy worker, by registering for policy updates.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            // Registered before the policy is read, so updates that arrive during the read are
            // still handled.
            _updateWorker.OnPolicyUpdated += HandlePolicyUpdated;
            try
            {
                _policy = _xmlCatalogManager.GetPolicy();
            }
            catch (Exception e)
            {
                Log.Error(eIOTCwgtN7fvJXNYMS.emYpxP33xAq8jO8oJ1.eopWKtZX1(18326), e);
            }

            if (_policy != null)
            {
                // Groups are looked up only while the list is empty. If the lookup fails, the
                // policy is applied with no groups.
                if (!_userGroups.Any())
                {
                    UpdateUserGroups();
                }

                _policy.Apply(_blackBoard, _userGroups);
            }

            SubscribeToRefreshInterval();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SubscribeToRefreshInterval()
        {
            RefreshIntervalSubscription subscription = new RefreshIntervalSubscription();
            subscription.owner = this;
            // Drops any earlier setting before fetching it again, so Start can run more than once.
            if (_refreshIntervalSetting != null)
            {
                _refreshIntervalSetting.Unsubscribe(_refreshIntervalSubscription.OnIntervalChanged);
                _refreshIntervalSetting = null;
            }

            _refreshIntervalSetting = _policyWrapper.Get<TimeSpan>(CommonAlvelioData.BlackBoard.PolicyKeys.RefreshGroupMembershipInterval);
            // A fresh subscription starts with no known interval, so its first notification always
            // creates a timer.
            subscription.currentInterval = null;
            _refreshIntervalSubscription = subscription;
            _refreshIntervalSetting.Subscribe(subscription.OnIntervalChanged);
        }

        /// <summary>
        ///     Get the user groups, and check if they were changed. Returns true if they were.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool UpdateUserGroups()
        {
            try
            {
                string user = SystemFunctions.GetExplorerUser();
                string machineName = Environment.MachineName;
                List<string> groups = SystemFunctions.GetGroups(user, machineName);
                // Order-sensitive, so the same groups returned in another order count as a change
                // and the policy is reapplied.
                if (_userGroups.SequenceEqual(groups))
                {
                    return false;
                }

                _userGroups = groups;
                Log.DebugFormat(eIOTCwgtN7fvJXNYMS.emYpxP33xAq8jO8oJ1.eopWKtZX1(18466), user, string.Join(eIOTCwgtN7fvJXNYMS.emYpxP33xAq8jO8oJ1.eopWKtZX1(18606), _userGroups), machineName);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(eIOTCwgtN7fvJXNYMS.emYpxP33xAq8jO8oJ1.eopWKtZX1(18612), e);
                return false;
            }
        }

        /// <summary>
        /// Called whenever the timer for groupmembership has elapsed.
        ///     Get the user groups and reapply policy if they were changed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnGroupMembershipTimerElapsed(object state)
        {
            // Runs on a thread-pool thread. The policy is reapplied only when the groups changed
            // and a policy was loaded.
            bool groupsChanged = UpdateUserGroups();

            if (groupsChanged && _policy != null)
            {
                _policy.Apply(_blackBoard, _userGroups);
            }
        }

        /// <summary>
        /// Remembers the last applied refresh interval so the timer is recreated only when the
        /// interval really changes.
        /// </summary>
        private sealed class RefreshIntervalSubscription
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void OnIntervalChanged(object sender, PolicyChangedEventArgs<TimeSpan> e)
            {
                TimeSpan interval = e.PolicySetting.GetValue();
                // The first notification always rebuilds the timer, because currentInterval starts
                // null; later ones with an unchanged interval are ignored.
                if (currentInterval == interval)
                {
                    return;
                }

                owner.OnRefreshRateChanged(sender, e);
                // Recorded only after the timer was rebuilt, so if that throws, the next
                // notification with the same value retries.
                currentInterval = interval;
            }

            public TimeSpan? currentInterval;
            public PolicyWorker owner;
        }
    }
}
