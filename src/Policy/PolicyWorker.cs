using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Agent.Core.Policy
{
    /// <summary>
    /// Class used to listen to policy updates, and apply these to a policy in the BlackBoard
    /// </summary>
    public class PolicyWorker
    {
        private static readonly log4net.ILog Log;

        private readonly Agent.Core.Updating.UpdateWorker _updateWorker;
        private List<string> _userGroups;
        private readonly Belrabex.Utilities.BlackBoard.IBlackBoard _blackBoard;
        private Belrabex.Utilities.Policy.PolicyWrapper _policyWrapper;
        private readonly Agent.Core.XMLCatalogs.XmlCatalogManager _xmlCatalogManager;

        private Belrabex.Utilities.Policy.Policy _policy;
        private System.Threading.Timer _groupMembershipTimer;

        private Belrabex.Utilities.Policy.IPolicySetting<System.TimeSpan> _refreshIntervalSetting;
        private PolicyWorker.RefreshIntervalSubscription _refreshIntervalSubscription;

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
        public PolicyWorker(Agent.Core.Updating.UpdateWorker updateWorker = null, Belrabex.Utilities.BlackBoard.IBlackBoard blackBoard = null, Belrabex.Utilities.Policy.PolicyWrapper pw = null, Agent.Core.XMLCatalogs.XmlCatalogManager xmlCatalogManager = null, Agent.Core.Licensing.LicenseWorker licenseWorker = null)
        {
            // Starts empty so that the first Start looks up the groups.
            _userGroups = new List<string>();
            _updateWorker = updateWorker ?? Agent.Core.Updating.UpdateWorker.Instance;
            Belrabex.Utilities.BlackBoard.IBlackBoard f = blackBoard;
            if (blackBoard == null)
            {
                f = Belrabex.Utilities.BlackBoard.BlackBoard.Instance;
            }

            _blackBoard = f;
            _policyWrapper = pw ?? new Belrabex.Utilities.Policy.PolicyWrapper(_blackBoard);
            _xmlCatalogManager = xmlCatalogManager ?? Agent.Core.XMLCatalogs.XmlCatalogManager.Instance;
        }

        /// <summary>
        ///     Applies an updated policy to the BlackBoard for the current user groups.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandlePolicyUpdated(Belrabex.Utilities.Policy.Policy c)
        {
            // Kept, so that a change of the user's groups reapplies this policy.
            _policy = c;
            c.Apply(_blackBoard, _userGroups);
        }

        /// <summary>
        ///     Listens to refresh interval changes and recreates the group membership timer with the new period.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRefreshRateChanged(object c, Belrabex.Utilities.Policy.PolicyChangedEventArgs<System.TimeSpan> value)
        {
            if (_groupMembershipTimer != null)
            {
                _groupMembershipTimer.Dispose();
                /* Set to null due to Change() threw an exception about a disposed object. */
                _groupMembershipTimer = null;
            }

            // This constructor leaves the timer stopped (infinite due time and period), so nothing
            // fires until Change below.
            _groupMembershipTimer = new System.Threading.Timer(new System.Threading.TimerCallback(OnGroupMembershipTimerElapsed));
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
                _refreshIntervalSetting.Unsubscribe(new Belrabex.Utilities.Policy.PolicyChangedEventHandler<System.TimeSpan>(_refreshIntervalSubscription.OnIntervalChanged));
                _refreshIntervalSetting = null;
            }

            if (_groupMembershipTimer != null)
            {
                _groupMembershipTimer.Dispose();
            }

            _updateWorker.OnPolicyUpdated -= new Agent.Core.Updating.OnPolicyUpdated(HandlePolicyUpdated);
        }

        /// <summary>
        ///     Starts the policy worker, by registering for policy updates.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            // Registered before the policy is read, so updates that arrive during the read are
            // still handled.
            _updateWorker.OnPolicyUpdated += new Agent.Core.Updating.OnPolicyUpdated(HandlePolicyUpdated);
            try
            {
                _policy = _xmlCatalogManager.GetPolicy();
            }
            catch (System.Exception c)
            {
                Log.Error(eIOTCwgtN7fvJXNYMS.emYpxP33xAq8jO8oJ1.eopWKtZX1(18326), c);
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
            PolicyWorker.RefreshIntervalSubscription c = new PolicyWorker.RefreshIntervalSubscription();
            c.owner = this;
            // Drops any earlier setting before fetching it again, so Start can run more than once.
            if (_refreshIntervalSetting != null)
            {
                _refreshIntervalSetting.Unsubscribe(new Belrabex.Utilities.Policy.PolicyChangedEventHandler<System.TimeSpan>(_refreshIntervalSubscription.OnIntervalChanged));
                _refreshIntervalSetting = null;
            }

            _refreshIntervalSetting = _policyWrapper.Get<System.TimeSpan>(Belrabex.Utilities.CommonAlvelioData.BlackBoard.PolicyKeys.RefreshGroupMembershipInterval);
            // A fresh subscription starts with no known interval, so its first notification always
            // creates a timer.
            c.currentInterval = default(System.Nullable<System.TimeSpan>);
            _refreshIntervalSubscription = c;
            _refreshIntervalSetting.Subscribe(new Belrabex.Utilities.Policy.PolicyChangedEventHandler<System.TimeSpan>(c.OnIntervalChanged));
        }

        /// <summary>
        ///     Get the user groups, and check if they were changed. Returns true if they were.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool UpdateUserGroups()
        {
            try
            {
                System.String c = Belrabex.Utilities.SystemFunctions.GetExplorerUser();
                System.String d = System.Environment.MachineName;
                List<System.String> e = Belrabex.Utilities.SystemFunctions.GetGroups(c, d);
                // Order-sensitive, so the same groups returned in another order count as a change
                // and the policy is reapplied.
                if (_userGroups.SequenceEqual(e))
                {
                    return false;
                }

                _userGroups = e;
                Log.DebugFormat(eIOTCwgtN7fvJXNYMS.emYpxP33xAq8jO8oJ1.eopWKtZX1(18466), c, string.Join(eIOTCwgtN7fvJXNYMS.emYpxP33xAq8jO8oJ1.eopWKtZX1(18606), _userGroups), d);
                return true;
            }
            catch (System.Exception f)
            {
                Log.Error(eIOTCwgtN7fvJXNYMS.emYpxP33xAq8jO8oJ1.eopWKtZX1(18612), f);
                return false;
            }
        }

        /// <summary>
        /// Called whenever the timer for groupmembership has elapsed.
        ///     Get the user groups and reapply policy if they were changed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnGroupMembershipTimerElapsed(object c)
        {
            // Runs on a thread-pool thread. The policy is reapplied only when the groups changed
            // and a policy was loaded.
            System.Boolean d = UpdateUserGroups();

            if (d && _policy != null)
            {
                _policy.Apply(_blackBoard, _userGroups);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static PolicyWorker()
        {
            Log = log4net.LogManager.GetLogger(typeof(PolicyWorker));
        }

        /// <summary>
        /// Remembers the last applied refresh interval so the timer is recreated only when the
        /// interval really changes.
        /// </summary>
        private sealed class RefreshIntervalSubscription
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void OnIntervalChanged(object sender, Belrabex.Utilities.Policy.PolicyChangedEventArgs<System.TimeSpan> e)
            {
                System.TimeSpan c = e.PolicySetting.GetValue();
                // The first notification always rebuilds the timer, because currentInterval starts
                // null; later ones with an unchanged interval are ignored.
                if (currentInterval.HasValue)
                {
                    System.Nullable<System.TimeSpan> d = currentInterval;
                    System.TimeSpan f = c;
                    if (d.HasValue ? (d.GetValueOrDefault() == f) : false)
                    {
                        return;
                    }
                }

                owner.OnRefreshRateChanged(sender, e);
                // Recorded only after the timer was rebuilt, so if that throws, the next
                // notification with the same value retries.
                currentInterval = c;
            }

            public System.Nullable<System.TimeSpan> currentInterval;
            public Agent.Core.Policy.PolicyWorker owner;
        }
    }
}
