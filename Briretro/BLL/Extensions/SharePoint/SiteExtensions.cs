using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Extensions.SharePoint
{
	public static class SiteExtensions
	{

		/// <summary>
		/// Enables a site-collection feature. If activation fails with a message holding exactly
		/// two "(id: ...)" values, the first is activated and the original is retried once. Any
		/// other failure is rethrown. With force false, an already active feature is left as it is.
		/// </summary>
		public static void EnableFeature(this Site site, Guid featureId, bool force = false)
		{
			try
			{
				DoEnableFeature(site, featureId, force);
			}
			catch (Exception ex)
			{
				// Matches "(id:" and one whitespace character, then word characters, '|' or '-'.
				// The Replace below strips the literal "(id: " and ")" to leave the bare id for
				// Guid.Parse.
				var match = @"\(id:\s{1}[\w|-]*\)";
				MatchCollection matchedGuids = Regex.Matches(ex.Message, match);

				// when 2 guid found in the error-message, then we assume that the first is 
				// the missing dependency and the second is the feature which is being enabled.
				if (matchedGuids.Count == 2)
				{
					string missingDependentFeatureId = matchedGuids[0].Value.Replace("(id: ", "").Replace(")", "");
					try
					{
						DoEnableFeature(site, Guid.Parse(missingDependentFeatureId), force);
					}
					catch (Exception eDependent)
					{
						// Only a failure of the dependency is wrapped with both ids. An exception
						// from the retry of the original feature below surfaces unwrapped.
						throw new Exception(string.Format("Error activating dependent feature (id: {0}) for feature (id: {1})", missingDependentFeatureId, featureId), eDependent);
					}

					// when our dependent feature has been enabled then we retry the original featureId
					DoEnableFeature(site, featureId, force);
				}
				else
				{
					// Bare throw keeps the original stack trace.
					throw;
				}
			}
		}

		/// <summary>
		/// force defaults to true here, unlike EnableFeature. On failure it applies the same two-id
		/// message rule before retrying once.
		/// </summary>
		public static void DisableFeature(this Site site, Guid featureId, bool force = true)
		{
			try
			{
				DoDisableFeature(site, featureId, force);
			}
			catch (Exception ex)
			{
				var match = @"\(id:\s{1}[\w|-]*\)";
				MatchCollection matchedGuids = Regex.Matches(ex.Message, match);

				// when 2 guid found in the error-message, then we assume that the first is 
				// the missing dependency and the second is the feature which is being enabled.
				if (matchedGuids.Count == 2)
				{
					string missingDependentFeatureId = matchedGuids[0].Value.Replace("(id: ", "").Replace(")", "");
					try
					{
						DoEnableFeature(site, Guid.Parse(missingDependentFeatureId), force);
					}
					catch (Exception eDependent)
					{
						throw new Exception(string.Format("Error activating dependent feature (id: {0}) for feature (id: {1})", missingDependentFeatureId, featureId), eDependent);
					}

					// when our dependent feature has been enabled then we retry the original featureId
					DoDisableFeature(site, featureId, force);
				}
				else
				{
					throw;
				}
			}
		}

		private static void DoEnableFeature(this Site site, Guid featureId, bool force)
		{
			// Features must be loaded for the Any check below to see current activations.
			site.EnsureProperties(s => s.Features);

			// With force, the feature is added again even when it is already active.
			if (!site.Features.Any(f => f.DefinitionId == featureId) || force)
			{
				var originalTimeOut = site.Context.RequestTimeout;
				// Activation can outlast the default request timeout, so the client limit is
				// lifted only for this query.
				site.Context.RequestTimeout = -1; // infinity

				// Farm scope: the definition is looked up among farm-level feature definitions.
				site.Features.Add(featureId, force, FeatureDefinitionScope.Farm);
				site.Context.ExecuteQueryRetry();

				site.Context.RequestTimeout = originalTimeOut;
			}
		}

		private static void DoDisableFeature(this Site site, Guid featureId, bool force)
		{
			site.EnsureProperties(s => s.Features);

			// An inactive feature is skipped, so a repeated call does nothing.
			if (site.Features.Any(f => f.DefinitionId == featureId))
			{
				site.Features.Remove(featureId, force);
				site.Context.ExecuteQueryRetry();
			}
		}

		public static void EnablePublishingInfrastructure(this Site site)
		{
			var featureId = new Guid("f6924d36-2fa8-4f0b-b16d-06b7250180fa");
			site.EnableFeature(featureId, force: true);
		}

		/// <summary>
		/// Returns the first custom action with exactly this name (case-sensitive), deleting any
		/// further ones with that name on the server. Returns null when none exists.
		/// </summary>
		public static UserCustomAction GetCustomAction(this Site site, string name)
		{
			var customActions = site.EnsureProperty(s => s.UserCustomActions).Where(ca => ca.Name == name);
			if (customActions.Count() > 1)
			{
				// workaround in case an add is done so many times that the Foundation Site Update Wait Time is too short
				var qac = new System.Collections.Generic.List<UserCustomAction>();
				// The duplicates are copied to a list first, so deleting does not alter the
				// sequence while it is enumerated.
				foreach (var udca in customActions.Skip(1))
				{
					qac.Add(udca);
				}
				qac.ForEach(a => a.DeleteObject());
				site.Context.ExecuteQueryRetry();
			}
			return customActions.FirstOrDefault();
		}

		public static void AddOrUpdateCustomActionScriptBlock(this Site site, string location, string name, string scriptBlock, int sequence)
		{
			var customAction = site.GetCustomAction(name);
			if (customAction == null)
			{
				customAction = site.UserCustomActions.Add();
			}

			customAction.Name = name;
			customAction.Location = location;
			customAction.ScriptBlock = scriptBlock;
			customAction.Sequence = sequence;
			// Update is only queued: unlike the ScriptSrc variant, the caller must execute the
			// query.
			customAction.Update();
		}

		public static void AddOrUpdateCustomActionScriptSrc(this Site site, string location, string name, string scriptSrc, int sequence)
		{
			var customAction = site.GetCustomAction(name);
			if (customAction == null)
			{
				customAction = site.UserCustomActions.Add();
			}

			customAction.Name = name;
			customAction.Location = location;
			customAction.ScriptSrc = scriptSrc;
			customAction.Sequence = sequence;
			customAction.Update();
			site.Context.ExecuteQueryRetry();
		}

		public static void RemoveCustomAction(this Site site, string name)
		{
			// The name is matched case-insensitively here, unlike GetCustomAction. DeleteObject is
			// only queued until the caller executes the query.
			var customAction = site.EnsureProperty(s => s.UserCustomActions).FirstOrDefault(x => x.Name.ToLower() == name.ToLower());
			if (customAction != null)
			{
				customAction.DeleteObject();
			}
		}
	}
}
