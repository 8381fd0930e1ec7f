/*
 * Registers licenses, passing ordinary input to the base worker. For input containing "invalid",
 * it builds a license from comma-separated feature strings on top of the current license's keys
 * and URLs. That license goes through RenewLicense under the shared Licensingsynch lock, and the
 * result is written to the blackboard and logged when the license type changes.
 */
namespace Agent.Core.Licensing
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using System.Text.RegularExpressions;
	using System.Threading;

	internal class MyDebugLicenseWorker : LicenseWorker
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override Belrabex.Utilities.Licensing.RegisterLicenseReturnCode Register(string input, bool autorenewal = false)
		{
			// Regex.IsMatch with a plain pattern matches anywhere in the string, so "xinvalidx"
			// also takes the custom path; the base call always gets autorenewal false.
			if (!Regex.IsMatch(input, "invalid"))
            {
                return base.Register(input,false);
            }
			bool lockTaken = false;
			try
            {

                // The type is read before any change so it can be compared with the license at the
                // end.
                var r = this.CurrentLicense().LicenseType;


				Belrabex.Utilities.Licensing.RegisterLicenseReturnCode state = Belrabex.Utilities.Licensing.RegisterLicenseReturnCode.OK;
			lockTaken = Monitor.TryEnter(Licensingsynch, TimeSpan.FromSeconds(5));
			if (!lockTaken)
			{
				state = Belrabex.Utilities.Licensing.RegisterLicenseReturnCode.SERVER_UNAVAILABLE;
			}
				Belrabex.Utilities.Licensing.License lic = new Belrabex.Utilities.Licensing.License();
				lic.FeatureStrings = new List<string>();
			// Every comma-separated piece becomes a feature, the marker included: "invalid,A,B"
			// yields the three strings "invalid", "A" and "B".
			foreach (string feature in input.Split(','))
				lic.FeatureStrings.Add(feature);

			lic.ActivationKey = this.CurrentLicense().ActivationKey;
			lic.ApiUrl = this.CurrentLicense().ApiUrl;
			lic.CdnUrl = this.CurrentLicense().CdnUrl;
			lic.CorpId = this.CurrentLicense().CorpId;
			lic.XmlKeyString = this.CurrentLicense().XmlKeyString;

			// A false return leaves state at whatever value was set above.
			if (RenewLicense(lic, this.CurrentLicense().ActivationKey))
			{
				state = Belrabex.Utilities.Licensing.RegisterLicenseReturnCode.OK;
			}

			_blackboard.SetValue(new Belrabex.Utilities.BlackBoard.StringKey("/SETUP/LICENSE_KEY"), new Belrabex.Utilities.Licensing.LicenseReturnData() { LicenseType = lic.LicenseType, ReturnCode = state });
				if(r != this.GetLicense().LicenseType)
                {
                    Logging.LogWorker.Instance().WriteToLog("License Upgraded from {0} to {1} ", ((LicenseWorker.Instance.GetLicenseType())).ToString(), Logging.LogCategory.USER_STATS, Logging.LogEventType.SCANNER);
                }
				return state;
			}
            finally
            {
				if (lockTaken)
				{
					Monitor.Exit(Licensingsynch);
				}
            }
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public MyDebugLicenseWorker() : base(null, null)
		{
			
		}
	}
}
