using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvoTro.Core;

/// <summary>The routing engine (see ROUTING_RULES.md).
/// Pure computation: state + policy in, routing snapshot out.</summary>
public static class RoutingEngine
{
	/// <summary>Computes the complete routing snapshot from config, key
	/// toggles, groups and a lookup of who is talking to whom.
	/// replyTargets: source id -> endpoint to answer (reply keys).
	/// mutedSources: sources whose audio is stopped in the FILE
	/// (ROUTING_RULES.md section 8) - they contribute nothing, and the
	/// fade for the change lives in the audio layer (section 9).</summary>
	public static RoutingState Compute(ZalvoTroConfig config, KeyEngine keys,
		IReadOnlyDictionary<string, string> replyTargets,
		IReadOnlySet<string>? mutedSources = null)
	{
		var contributions = new List<Contribution>();

		// 1) Pressed talk keys: one-shots from their own rights.
		foreach (EndpointConfig source in config.Endpoints)
		{
			foreach (KeyConfig key in source.Keys)
			{
				// Only pressed keys talk. Reply keys are resolved through replyTargets below.
				if (!keys.IsTalking(source.Id, key)) continue;
				foreach (KeyTarget target in ResolveTalkTargets(source.Id, key, replyTargets))
					AddTalkContributions(config, keys, source, target, contributions);
			}
		}

		// 2) Standing listens: a key that listens to a source adds that
		//    source to this endpoint's mix.
		foreach (EndpointConfig listener in config.Endpoints)
		{
			foreach (KeyConfig key in listener.Keys)
			{
				foreach (KeyTarget target in key.AllTargets())
				{
					if (target.Kind != TargetKind.Endpoint) continue;
					if (!IsListeningTo(config, keys, listener, key, target)) continue;
					// A key pointing at its own endpoint adds no self-listen.
					if (target.Id == listener.Id) continue;
					// Targets naming no configured endpoint are skipped.
					if (config.FindEndpoint(target.Id) is null) continue;

					contributions.Add(new Contribution
					{
						SourceId = target.Id,
						ListenerId = listener.Id,
						Gain = key.ListenGain * listener.MasterGain,
						ListenerKeyIndex = key.Index,
						DirectTalk = false,
						Talk = false
					});
				}
			}
		}

		// 3) Fixed routes, resolved through the group.
		foreach (FixedRoute route in config.FixedRoutes)
		{
			// The base endpoint must exist even when the route plays a clip.
			if (config.FindEndpoint(route.SourceId) is null) continue;
			// With a clip, the source id becomes the clip id. Muting, the source check and the
			// crosspoint all key on that id, not on the base endpoint.
			string sourceKey = route.Clip is null
				? route.SourceId
				: ClipSource.Id(route.SourceId, route.Clip);

			if (route.GroupId is not null)
			{
				GroupConfig? groupDef = config.FindGroup(route.GroupId);
				if (groupDef is null) continue;
				// The route's own source never hears itself through the group.
				foreach (EndpointConfig listener in config.Endpoints.Where(e => e.Id != route.SourceId))
				{
					GroupMember? membership = groupDef.Members.FirstOrDefault(m => m.EndpointId == listener.Id);
					if (!ListensToGroup(config, listener, membership, groupDef.Id, keys))
						continue;
					Contribution contribution = MakeContribution(
						sourceKey, listener, FindKeyForGroup(listener, groupDef.Id), directTalk: false);
					// Route gain multiplies on top of the listener's key gain and master gain.
					contribution.Gain *= route.Gain;
					contribution.Talk = false;    // route, zero delay (rule 8)
					contributions.Add(contribution);
				}
			}
			else
			{
				EndpointConfig? target = config.FindEndpoint(route.ListenerId);
				// Routes to an unknown listener and self-routes are skipped.
				if (target is null || route.SourceId == route.ListenerId) continue;
				contributions.Add(new Contribution
				{
					SourceId = sourceKey,
					ListenerId = target.Id,
					Gain = route.Gain * target.MasterGain,
					Talk = false
				});
			}
		}

		// 4) Wire inputs (ROUTING_RULES.md section 1): each wire with a
		//    default input and talk-groups pulls every endpoint that
		//    listens to one of its groups (listen key of that group or
		//    default-listener) into the mix, unattenuated - the
		//    spillover gain in audio is the wire's fader. Follows the
		//    at-rest groups: wire talk keys move no audio routing.
		foreach (EndpointConfig wire in config.Endpoints.Where(
			e => e.Wire is { Type: WireType.Role, Input: not null }))
		{
			// Only groups the wire is a member of pull listeners.
			foreach (GroupConfig g in config.Groups.Where(
				g => g.Members.Any(m => m.EndpointId == wire.Id)))
			{
				foreach (EndpointConfig listener in config.Endpoints
					.Where(e => e.Id != wire.Id))
				{
					GroupMember? membership =
						g.Members.FirstOrDefault(m => m.EndpointId == listener.Id);
					if (!ListensToGroup(config, listener, membership, g.Id, keys))
						continue;
					Contribution contribution = MakeContribution(
						wire.Id, listener, FindKeyForGroup(listener, g.Id), directTalk: false);
					contribution.Talk = false;    // instant, like routes (rule 8)
					contributions.Add(contribution);
				}
			}
		}

		// Muted sources (per-source stop in the file) are not heard at
		// all - their contributions vanish here, so a muted source
		// cannot even key a talk-priority duck (or be answered) - and
		// an endpoint that cannot listen hears nothing, nor do
		// deaf sources (no input to share) mix.
		if (mutedSources is { Count: > 0 })
			contributions.RemoveAll(c => mutedSources.Contains(c.SourceId));
		// Unknown ids fall out here too, because a null lookup is not true. This runs after every
		// step, so routes and wires are filtered the same as talk.
		contributions.RemoveAll(
			c => config.FindEndpoint(c.ListenerId)?.CanListen != true
				|| config.FindSource(c.SourceId)?.HasInput != true);

		return BuildState(config, keys, replyTargets, contributions);
	}

	/// <summary>A talk key's target in the routing snapshot.
	/// Without priority: pure contribution with routing-level fade only.
	/// With priority: contribution flagged Priority
	/// (ROUTING_RULES.md section 6.1, 6.2).</summary>
	private static void AddTalkContributions(ZalvoTroConfig config,
		KeyEngine keys, EndpointConfig source, KeyTarget target,
		List<Contribution> contributions)
	{
		// Remember the list length so only the contributions this target just added get the
		// Priority flag, never earlier ones.
		int before = contributions.Count;
		AddTalkContributionsCore(config, keys, source, target, contributions);
		if (source.Priority)
			for (int i = before; i < contributions.Count; i++)
				contributions[i].Priority = true;
	}

	private static void AddTalkContributionsCore(ZalvoTroConfig config,
		KeyEngine keys, EndpointConfig source, KeyTarget target,
		List<Contribution> contributions)
	{
		if (target.Kind == TargetKind.All)
		{
			// All reaches every other endpoint, regardless of group membership or listen state.
			foreach (EndpointConfig listener in config.Endpoints.Where(e => e.Id != source.Id))
				contributions.Add(MakeContribution(source.Id, listener,
					FindKeyForSource(listener, source.Id, config), directTalk: true));
			return;
		}

		if (target.Kind == TargetKind.Endpoint)
		{
			EndpointConfig? listener = config.FindEndpoint(target.Id);
			if (listener is not null && listener.Id != source.Id)
				contributions.Add(MakeContribution(source.Id, listener,
					FindKeyForSource(listener, source.Id, config), directTalk: true));
			return;
		}

		// Any target that is neither All nor Endpoint is treated as a group. An unknown group
		// drops the target.
		GroupConfig? group = config.FindGroup(target.Id);
		if (group is null) return;
		foreach (EndpointConfig listener in config.Endpoints)
		{
			if (listener.Id == source.Id) continue;
			GroupMember? membership = group.Members.FirstOrDefault(m => m.EndpointId == listener.Id);
			if (!ListensToGroup(config, listener, membership, group.Id, keys))
				continue;
			// Group talk is not marked direct, so it never appears in directTalkPairs.
			contributions.Add(MakeContribution(source.Id, listener,
				FindKeyForGroup(listener, group.Id), directTalk: false));
		}
	}

	/// <summary>Which keys' contributions build into this crosspoint
	/// (ROUTING_RULES.md section 2): the source's pressed keys (targets
	/// resolved like AddTalkContributions) and the listener's standing
	/// keys pointing at the source; FixedRoutes are listed coarsely.
	/// Empty when source or listener does not exist (rule 7).</summary>
	public static CrosspointCauses CausesOf(ZalvoTroConfig config,
		KeyEngine keys, IReadOnlyDictionary<string, string> replyTargets,
		string sourceId, string listenerId)
	{
		var sourceKeys = new List<KeyRef>();
		var listenerKeys = new List<KeyRef>();
		EndpointConfig? source = config.FindEndpoint(sourceId);
		EndpointConfig? listener = config.FindEndpoint(listenerId);
		// A self crosspoint or an unknown id yields no causes.
		if (source is null || listener is null || sourceId == listenerId)
			return new CrosspointCauses(sourceKeys, listenerKeys, false);

		// Source side: which pressed talk keys of the source build it.
		foreach (KeyConfig key in source.Keys
			.Where(k => keys.IsTalking(source.Id, k)))
		{
			// This must resolve targets exactly as AddTalkContributionsCore does, so the listed
			// causes match what Compute builds.
			bool builds = ResolveTalkTargets(source.Id, key, replyTargets)
				.Any(target => target.Kind switch
				{
					TargetKind.All => true,
					TargetKind.Endpoint => target.Id == listener.Id,
					_ => config.FindGroup(target.Id) is GroupConfig g
						&& ListensToGroup(config, listener,
							g.Members.FirstOrDefault(m => m.EndpointId == listener.Id),
							g.Id, keys)
				});
			if (builds) sourceKeys.Add(new KeyRef(source.Id, key.Index));
		}

		// Listener side: standing receive keys pointing at the source.
		foreach (KeyConfig key in listener.Keys)
			if (key.AllTargets().Any(t => t.Kind == TargetKind.Endpoint
				&& t.Id == source.Id && IsListeningTo(config, keys, listener, key, t)))
				listenerKeys.Add(new KeyRef(listener.Id, key.Index));

		// Matches only on the SourceId and ListenerId pair. Clip and group are not compared.
		bool fixedRoute = config.FixedRoutes.Any(
			r => r.SourceId == source.Id && r.ListenerId == listener.Id);
		return new CrosspointCauses(sourceKeys, listenerKeys, fixedRoute);
	}

	/// <summary>The recipients of a driven call (ROUTING_RULES.md
	/// section 5.1): for every RESOLVED target of the calling key same
	/// rule as a live talk key - group -> each member except source,
	/// endpoint -> that panel, all -> everyone except source.
	/// Endpoints without a panel are dropped;
	/// order is resolution order, duplicates collapsed.</summary>
	public static IReadOnlyList<CallRecipient> ResolveCall(ZalvoTroConfig config,
		string sourceId, int keyIndex,
		IReadOnlyDictionary<string, string> replyTargets)
	{
		EndpointConfig? source = config.FindEndpoint(sourceId);
		KeyConfig? key = source?.Keys.FirstOrDefault(k => k.Index == keyIndex);
		// An unknown source or key index yields no recipients.
		if (key is null) return Array.Empty<CallRecipient>();

		// A group may contain an endpoint twice: first occurrence decides
		// what the recipient calls back to.
		var recipients = new Dictionary<string, CallRecipient>();
		// TryAdd keeps the first occurrence, so earlier targets decide the recipient's callback
		// key.
		foreach (KeyTarget target in ResolveTalkTargets(sourceId, key, replyTargets))
		{
			if (target.Kind == TargetKind.All)
				foreach (EndpointConfig e in config.Endpoints.Where(e => e.Id != sourceId))
					recipients.TryAdd(e.Id, new CallRecipient(e.Id,
						FindKeyForSource(e, sourceId, config)?.Index ?? -1));
			else if (target.Kind == TargetKind.Endpoint)
			{
				if (config.FindEndpoint(target.Id) is EndpointConfig e && e.Id != sourceId)
					recipients.TryAdd(e.Id, new CallRecipient(e.Id,
						FindKeyForSource(e, sourceId, config)?.Index ?? -1));
			}
			else if (config.FindGroup(target.Id) is GroupConfig g)
				foreach (GroupMember m in g.Members.Where(m => m.EndpointId != sourceId))
					if (config.FindEndpoint(m.EndpointId) is EndpointConfig e)
						recipients.TryAdd(e.Id, new CallRecipient(e.Id,
							FindKeyForGroup(e, g.Id)?.Index ?? -1));
		}
		// The panel filter runs after deduplication. An endpoint without a panel is dropped but
		// still took its id slot.
		return recipients.Values
			.Where(r => config.FindEndpoint(r.ListenerId)?.HasPanel == true)
			.ToList();
	}

	/// <summary>Where a talk key's audio is actually sent.
	/// Ordinary keys target their fixed targets. A Reply key targets its
	/// group's dynamic response slot (workflow.md "Dynamic response buttons"):
	/// in the routing snapshot the current reply target is served instead,
	/// and an empty slot sends nothing at all.</summary>
	private static IEnumerable<KeyTarget> ResolveTalkTargets(string sourceId,
		KeyConfig key, IReadOnlyDictionary<string, string> replyTargets)
	{
		if (key.Mode != KeyMode.Reply)
			return key.AllTargets();
		// A reply key with no recorded target sends nothing, rather than falling back to its
		// configured targets.
		return replyTargets.TryGetValue(sourceId, out string? lastSpeaker)
			? [new KeyTarget(TargetKind.Endpoint, lastSpeaker)]
			: [];
	}

	/// <summary>A standing listen is effective when the key's toggle
	/// disagrees with the at-rest group membership
	/// (XOR, ROUTING_RULES.md section 4) and the key has receive rights.</summary>
	public static bool IsListeningTo(ZalvoTroConfig config, KeyEngine keys,
		EndpointConfig listener, KeyConfig key, KeyTarget target)
	{
		// Reply keys only talk, and All targets only talk or route. Neither is ever a standing
		// listen, whatever the toggle says.
		if (key.Mode == KeyMode.Reply || target.Kind == TargetKind.All) return false;  // One-way or route only

		bool atRest;
		if (target.Kind == TargetKind.Group)
		{
			GroupConfig? group = config.FindGroup(target.Id);
			atRest = group?.Members.Any(m => m.EndpointId == listener.Id
				&& m.ListensByDefault) == true;
		}
		else atRest = false;    // direct endpoint keys have no at-rest interest

		bool effective = KeyRights.CanListen(key) && keys.IsListenToggled(listener.Id, key.Index);
		// XOR against the at-rest state. A default group listener with its toggle on stops hearing
		// the group, and a non-default one with its toggle on starts hearing it. For endpoint
		// targets atRest is false, so the toggle alone decides.
		return atRest ^ effective;
	}

	/// <summary>Draw-only keys (section 3.4 of KEY_TYPES.md) may be flipped
	/// in the file but can never carry audio - whatever they stand on.</summary>
	public static bool CarriesAudio(KeyConfig key) =>
		key.Mode is not (KeyMode.Always or KeyMode.Momentary or KeyMode.Alert)
		&& key.AllTargets().Any(t => t.Kind != TargetKind.All);

	public static bool IsListening(ZalvoTroConfig config, KeyEngine keys,
		EndpointConfig listener, KeyConfig key)
	{
		return key.AllTargets().Any(t => IsListeningTo(config, keys, listener, key, t));
	}

	private static bool TargetsGroup(KeyConfig key, string groupId) =>
		key.AllTargets().Any(t => t.Kind == TargetKind.Group && t.Id == groupId);

	/// <summary>An endpoint listens to a source group when its default
	/// interest is on or a key of it listens (toggled accordingly).</summary>
	private static bool ListensToGroup(ZalvoTroConfig config, EndpointConfig listener,
		GroupMember? membership, string groupId, KeyEngine keys)
	{
		var keysForGroup = listener.Keys
			.Where(k => k.Mode != KeyMode.Reply && TargetsGroup(k, groupId)).ToList();
		// With no non-reply key for the group, membership alone decides. Once such a key exists,
		// the keys decide, and the default interest comes back in through the XOR in
		// IsListeningTo.
		if (keysForGroup.Count == 0)
			return membership?.ListensByDefault == true;

		KeyTarget groupTarget = new(TargetKind.Group, groupId);
		return keysForGroup.Any(k => IsListeningTo(config, keys, listener, k, groupTarget));
	}

	/// <summary>The listener key that "owns" incoming audio from a source,
	/// e.g. to set the cutoff flag. Direct-endpoint listen keys win over
	/// group keys.</summary>
	private static KeyConfig? FindKeyForSource(EndpointConfig listener, string sourceId, ZalvoTroConfig config)
	{
		// A key aimed at the source endpoint wins. Otherwise the first key aimed at any group
		// containing the source is used. Null means no owning key.
		return listener.Keys.FirstOrDefault(k => k.AllTargets().Any(
				t => t.Kind == TargetKind.Endpoint && t.Id == sourceId))
			?? listener.Keys.FirstOrDefault(k => k.AllTargets().Any(t =>
				t.Kind == TargetKind.Group && config.FindGroup(t.Id) is GroupConfig g
				&& g.Members.Any(m => m.EndpointId == sourceId)));
	}

	/// <summary>The listener key pointing at a group (toggle state carrier).</summary>
	private static KeyConfig? FindKeyForGroup(EndpointConfig listener, string groupId)
	{
		return listener.Keys.FirstOrDefault(k => TargetsGroup(k, groupId));
	}

	private static Contribution MakeContribution(string sourceId, EndpointConfig listener,
		KeyConfig? listenerKey, bool directTalk)
	{
		// With no owning key the key gain is 1.0, so only MasterGain applies. ListenGain 0.5 with
		// MasterGain 0.8 gives 0.4.
		float keyGain = listenerKey?.ListenGain ?? 1.0f;
		return new Contribution
		{
			SourceId = sourceId,
			ListenerId = listener.Id,
			Gain = keyGain * listener.MasterGain,
			ListenerKeyIndex = listenerKey?.Index ?? -1,
			DirectTalk = directTalk
		};
	}

	/// <summary>One audio contribution of the mix; dedupe per (source,
	/// listener) pair takes the max gain and ORs the priority flags.</summary>
	private sealed class Contribution
	{
		public required string SourceId;
		public required string ListenerId;
		public required float Gain;
		public bool DirectTalk;
		public bool Priority;
		public int ListenerKeyIndex = -1;
		public bool Talk = true;
	}

	/// <summary>Who answers with a driven call: the endpoint and the
	/// listener key it lands on, -1 when none exists. First resolved
	/// occurrence decides.</summary>
	public readonly record struct CallRecipient(string ListenerId, int ListenerKeyIndex);

	private static RoutingState BuildState(ZalvoTroConfig config, KeyEngine keys,
		IReadOnlyDictionary<string, string> replyTargets, List<Contribution> contributions)
	{
		// Crosspoints: one per (source,listener) pair.
		List<Crosspoint> crosspoints = contributions
			.GroupBy(c => (c.SourceId, c.ListenerId))
			.Select(g =>
			{
				EndpointConfig? sourceEndpoint = config.FindSource(g.Key.SourceId);
				// Duplicates for a pair take the loudest gain, not the sum. Gains of 0.4 and 0.8
				// give 0.8.
				return new Crosspoint(
					g.Key.SourceId, g.Key.ListenerId,
					g.Max(c => c.Gain),
					g.Any(c => c.Priority),
					// Feed clips (ROUTING_RULES.md section 6.2): always
					// under the talk-priority duck; ducks all
					// other sources only if DuckUnderTalk; audible only
					// while the item plays on a player (a player-LESS
					// source is never a feed, so kind must be Player).
					sourceEndpoint?.IsFeedSource == true,
					sourceEndpoint is { IsFeedSource: true, DuckUnderTalk: true },
					sourceEndpoint?.IsFeedSource != true || sourceEndpoint.Kind == EndpointKind.Player);
			})
			.ToList();

		// direct-talk pairs
		List<(string SourceId, string ListenerId)> directTalkPairs = contributions
			.Where(c => c.DirectTalk)
			.Select(c => (c.SourceId, c.ListenerId))
			.Distinct()
			.ToList();

		var endpointStates = new Dictionary<string, EndpointRuntimeState>();
		foreach (EndpointConfig endpoint in config.Endpoints)
		{
			// Only Talk contributions reach key and cutoff state. Routes, wires and standing
			// listens set Talk to false, so they never light a key or claim the cutoff.
			List<Contribution> incoming = contributions
				.Where(c => c.ListenerId == endpoint.Id && c.Talk)
				.ToList();

			List<KeyRuntimeState> keyStates = endpoint.Keys.Select(key =>
			{
				// With several sources on one key, only the first contribution's source name is
				// shown.
				Contribution? c = incoming.FirstOrDefault(x => x.ListenerKeyIndex == key.Index);
				return new KeyRuntimeState(
					key.Index,
					keys.IsTalking(endpoint.Id, key),
					IsListening(config, keys, endpoint, key),
					c is not null,
					c is not null ? config.FindEndpoint(c.SourceId)?.Name : null);
			}).ToList();

			// The cutoff goes to the first incoming talk that landed on no listener key (index
			// -1).
			Contribution? cutoffOwner = incoming.FirstOrDefault(c => c.ListenerKeyIndex < 0);
			replyTargets.TryGetValue(endpoint.Id, out string? replyTargetId);
			endpointStates[endpoint.Id] = new EndpointRuntimeState(
				keyStates,
				replyTargetId is not null ? config.FindEndpoint(replyTargetId)?.Name : null,
				cutoffOwner is not null,
				cutoffOwner is not null ? config.FindEndpoint(cutoffOwner.SourceId)?.Name : null);
		}

		return new RoutingState(crosspoints, endpointStates, directTalkPairs);
	}
}
