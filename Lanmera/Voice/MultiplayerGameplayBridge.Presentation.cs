using System;
using UnityEngine;
using IxdaNo;
using Lanmera.Networking;
using Lanmera.Telemetry;
using Lanmera.Tribe;
using VoiceEngine;

namespace Lanmera.Voice;

public sealed partial class MultiplayerGameplayBridge : MonoBehaviour, IAuthoritativeChiefInputObserver
{
    /// <summary>
    /// Caches the layout for the snapshot, resolving it by layout id first and by player count if
    /// the id is unknown. When the resolved layout is the same instance as the cached one, the
    /// method returns at once, so landmarks and boar positions are computed once per layout.
    /// </summary>
    private void UpdateSnapshotLayoutCache(IslandMatchSnapshot snapshot)
    {
        // A missing snapshot or an unsupported player count drops the cache, and
        // ApplySnapshotToProxies then skips every world prop.
        if (snapshot == null || !MultiplayerSession.IsSupportedPlayerCount(snapshot.PlayerCount))
        {
            _snapshotLayout = null;
            _snapshotLayoutLandmarksReady = false;
            return;
        }

        if (!MultiplayerIslandLayout.TryForLayoutId(snapshot.LayoutId, out var resolvedLayout))
            resolvedLayout = MultiplayerIslandLayout.ForPlayerCount(snapshot.PlayerCount);
        // This compares object identity, not contents, so an equal but separate layout object
        // still triggers a full refresh.
        if (ReferenceEquals(_snapshotLayout, resolvedLayout))
            return;

        _snapshotLayout = resolvedLayout;
        // The boar array is reallocated only when the boar count changes; otherwise it is reused
        // and overwritten below.
        if (_boarProxyPositions.Length != resolvedLayout.InitialBoars)
            _boarProxyPositions = new Vector3[resolvedLayout.InitialBoars];
        // The && chain stops at the first missing landmark, so later out fields keep whatever they
        // held before. A false result keeps the world section of ApplySnapshotToProxies switched
        // off.
        _snapshotLayoutLandmarksReady = resolvedLayout.TryGetLandmark("berry-grove", out _berryProxyPoint)
            && resolvedLayout.TryGetLandmark("wood-grove", out _woodProxyPoint)
            && resolvedLayout.TryGetLandmark("ridge", out _ridgeProxyPoint)
            && resolvedLayout.TryGetLandmark("boar-ground", out _boarProxyPoint);
        if (!_snapshotLayoutLandmarksReady)
            return;

        // Boar i takes the layout's position i. Any slots past the layout's boar count are zeroed
        // by the second loop.
        int boarCount = Math.Min(resolvedLayout.InitialBoars, _boarProxyPositions.Length);
        for (int i = 0; i < boarCount; i++)
            _boarProxyPositions[i] = ToVector3(resolvedLayout.GetBoarPosition(i));
        for (int i = boarCount; i < _boarProxyPositions.Length; i++)
            _boarProxyPositions[i] = default;
    }

    /// <summary>
    /// Copies the layout point's X, Y and Z into a Unity vector.
    /// </summary>
    private static Vector3 ToVector3(MultiplayerIslandPoint point)
    {
        return new Vector3(point.X, point.Y, point.Z);
    }

    /// <summary>
    /// Headless batch-mode processes get no client presentation, while every other process does.
    /// </summary>
    private static bool ShouldCreateClientPresentation(bool isBatchMode)
    {
        return !isBatchMode;
    }

    /// <summary>
    /// Pushes the current snapshot into scene proxies, one faction at a time, and then handles the
    /// shared world props. Store poses from the motion store take precedence over snapshot
    /// coordinates for chiefs and members. Every placement also passes through TrackRenderStep, so
    /// one call gives both the visual update and the render-step metric.
    /// </summary>
    private void ApplySnapshotToProxies()
    {
        if (_snapshot?.Factions == null)
            return;
        // A resolved count of zero means the snapshot cannot be matched to a player count, so
        // nothing is drawn.
        int playerCount = ResolveSelectedPlayerCount(_snapshot.PlayerCount, _snapshot.Factions.Length);
        if (playerCount == 0)
            return;

        for (var i = 0; i < _snapshot.Factions.Length; i++)
        {
            var faction = _snapshot.Factions[i];
            // Null factions, and factions whose id is outside the resolved player count, are
            // skipped rather than given proxies.
            if (faction == null || !IsValidFactionIndex(faction.FactionId, playerCount))
                continue;
            var color = FactionColor(faction.ColorKey);
            var colorName = DisplayColorName(faction.ColorKey, faction.FactionId);
            // The key depends only on the faction id, so later snapshots reuse the same camp
            // transform, and only the label text is refreshed if the color name changes.
            var camp = GetProxy($"f{faction.FactionId}/camp", ProxyArchetypes.Camp, color, colorName + " Camp");
            camp.position = new Vector3(faction.CampX, faction.CampY, faction.CampZ);
            camp.rotation = Quaternion.Euler(0f, faction.CampYaw, 0f);
            // The camp is drawn as a flat disc, 2.5 units wide and 0.25 high, regardless of the
            // archetype's own scale.
            camp.localScale = new Vector3(2.5f, 0.25f, 2.5f);

            var chief = GetCavemanProxy($"f{faction.FactionId}/chief", ProxyArchetypes.Chief, color, colorName + " Chief", "Chief");
            // The chief's slot in the prior-render buffer comes from the replication index, not
            // from the loop counter.
            int chiefIndex = MotionReplication.ChiefIndex(faction.FactionId);
            bool chiefPoseAvailable = TryGetChiefStorePose(faction.FactionId, out var chiefPose);
            // When the store has a pose for the chief, its position replaces the snapshot's chief
            // coordinates.
            var chiefPosition = chiefPoseAvailable
                ? chiefPose.Position
                : new Vector3(faction.ChiefX, faction.ChiefY, faction.ChiefZ);
            // The step is measured against the previous frame's position before the transform
            // moves, so the metric sees the jump the viewer sees.
            TrackRenderStep(chiefIndex, chiefPosition);
            chief.position = chiefPosition;
            // Pose state is applied only from an entity store record, so a snapshot
            // position is never mixed with stale animation state.
            if (chiefPoseAvailable)
                ApplyStorePose(chief, in chiefPose);

            var members = faction.Members ?? Array.Empty<NetworkMemberSnapshot>();
            // At most five members per faction are drawn. memberIndex also feeds EntityIndex, so a
            // null member leaves its slot unused instead of shifting the others.
            int memberCount = Math.Min(members.Length, 5);
            for (int memberIndex = 0; memberIndex < memberCount; memberIndex++)
            {
                var member = members[memberIndex];
                if (member == null)
                    continue;
                // Member proxies are keyed by name, so two members of one faction with the same
                // name resolve to the same transform.
                var memberProxy = GetCavemanProxy($"f{faction.FactionId}/{member.Name}", ProxyArchetypes.Member, color, member.Name, member.Name);
                int entityIndex = MotionReplication.EntityIndex(faction.FactionId, memberIndex);
                bool memberPoseAvailable = TryGetMemberStorePose(faction.FactionId, memberIndex, out var memberPose);
                Vector3 position = memberPoseAvailable
                    ? memberPose.Position
                    : new Vector3(member.X, member.Y, member.Z);
                TrackRenderStep(entityIndex, position);
                memberProxy.position = position;
                if (memberPoseAvailable)
                    ApplyStorePose(memberProxy, in memberPose);
                // The extra == null test also catches a cached component that Unity has since
                // destroyed, which then gets looked up or added again.
                if (!_carriedVisualCache.TryGetValue(memberProxy, out var carriedVisual) || carriedVisual == null)
                {
                    // An existing CarriedResourceVisual on the proxy is reused before a new one is
                    // added, so a member never ends up with two.
                    if (!memberProxy.TryGetComponent(out carriedVisual))
                        carriedVisual = memberProxy.gameObject.AddComponent<CarriedResourceVisual>();
                    _carriedVisualCache[memberProxy] = carriedVisual;
                }
                carriedVisual.Apply(member.CarriedResource, member.CarriedAmount);
                // Only the snapshot's Defeated flag selects the defeated pose.
                if (member.Defeated)
                    memberProxy.rotation = Quaternion.Euler(0f, memberProxy.eulerAngles.y, 75f);
            }

            // The fire proxy gets the default color, because its look comes from the campfire
            // visual rather than faction tinting.
            var fire = GetProxy($"f{faction.FactionId}/fire", ProxyArchetypes.Fire, default, colorName + " Fire");
            fire.position = new Vector3(faction.FireX, faction.FireY, faction.FireZ);
            fire.localScale = Vector3.one;
            // The renderer lookup is cached per fire transform, and it is fetched again if the
            // cached renderer has been destroyed.
            if (!_proxyRendererCache.TryGetValue(fire, out var fireRenderer) || fireRenderer == null)
            {
                fireRenderer = fire.GetComponent<Renderer>();
                _proxyRendererCache[fire] = fireRenderer;
            }
            var fireVisual = CampfireVisualBootstrap.AttachAuthoritative(
                fire,
                fireRenderer,
                faction.FireBuilding,
                faction.FireLit);
            // The fire stays visible if its visual is configured, or if it is lit or being built.
            // An unconfigured, unlit fire that is not being built is hidden.
            fire.gameObject.SetActive(fireVisual?.IsConfigured == true || faction.FireLit || faction.FireBuilding);

            // Each faction has three stockpiles, for wood, berries and meat, each keyed per
            // faction and placed at the snapshot's storage coordinates.
            ApplyStockpile(
                $"f{faction.FactionId}/wood-storage",
                new Vector3(faction.WoodStorageX, faction.WoodStorageY, faction.WoodStorageZ),
                CampResourceKind.Wood,
                faction.WoodAtCamp);
            ApplyStockpile(
                $"f{faction.FactionId}/berry-storage",
                new Vector3(faction.BerryStorageX, faction.BerryStorageY, faction.BerryStorageZ),
                CampResourceKind.Berries,
                faction.BerriesAtCamp);
            ApplyStockpile(
                $"f{faction.FactionId}/meat-storage",
                new Vector3(faction.MeatStorageX, faction.MeatStorageY, faction.MeatStorageZ),
                CampResourceKind.Meat,
                faction.MeatAtCamp);
        }

        // World props are drawn only when every landmark resolved and the cached layout was built
        // for the same player count the snapshot selected.
        if (_snapshotLayoutLandmarksReady
            && _snapshotLayout != null
            && _snapshotLayout.PlayerCount == playerCount)
        {
            // Each resource is split across six stations, and the starting amount per station is
            // rounded up. For example, 20 initial berries gives (20 + 5) / 6 = 4 units per
            // station, while 18 gives 23 / 6 = 3.
            const int stationsPerResource = 6;
            int initialBerryUnitsPerStation =
                (_snapshotLayout.InitialBerries + stationsPerResource - 1) / stationsPerResource;
            int initialWoodUnitsPerStation =
                (_snapshotLayout.InitialWood + stationsPerResource - 1) / stationsPerResource;
            var berryStationAmounts = _snapshot.BerryStationAmounts ?? Array.Empty<int>();
            var woodStationAmounts = _snapshot.WoodStationAmounts ?? Array.Empty<int>();
            for (int i = 0; i < stationsPerResource; i++)
            {
                // Stations beyond the snapshot's amount array are treated as empty, with zero
                // units.
                int amount = i < berryStationAmounts.Length ? berryStationAmounts[i] : 0;
                var stationBerry = GetResourceSourceProxy($"world/berries-{i}");
                // Station positions always come from the layout, so only the amounts travel in the
                // snapshot.
                stationBerry.position = ToVector3(_snapshotLayout.GetResourceStationPosition("berries", i));
                stationBerry.GetComponent<ResourceSourceVisual>()
                    ?.Apply(CampResourceKind.Berries, amount, initialBerryUnitsPerStation);

                int woodAmount = i < woodStationAmounts.Length ? woodStationAmounts[i] : 0;
                var stationWood = GetResourceSourceProxy($"world/wood-{i}");
                stationWood.position = ToVector3(_snapshotLayout.GetResourceStationPosition("wood", i));
                stationWood.GetComponent<ResourceSourceVisual>()
                    ?.Apply(CampResourceKind.Wood, woodAmount, initialWoodUnitsPerStation);
            }

            // The ridge is a fixed 6 × 0.5 × 2 box placed at the cached ridge landmark.
            var ridge = GetProxy("world/ridge", ProxyArchetypes.Ridge, default, "Ridge");
            ridge.position = ToVector3(_ridgeProxyPoint);
            ridge.localScale = new Vector3(6f, 0.50f, 2f);
            // Bit i of each mask describes boar i. One mask marks the boar as alive and the other
            // marks it as a carcass.
            uint boarAliveMask = _snapshot.BoarAliveMask;
            uint boarCarcassMask = _snapshot.BoarCarcassMask;
            int boarCount = Math.Min(_snapshotLayout.InitialBoars, _boarProxyPositions.Length);
            for (int i = 0; i < _boarProxyPositions.Length; i++)
            {
                var boar = GetProxy($"world/boar-{i}", ProxyArchetypes.Boar, default, $"Boar {i + 1}");
                boar.position = _boarProxyPositions[i];
                // A carcass is drawn rolled 90 degrees onto its side, and a living boar is drawn
                // upright.
                bool carcass = (boarCarcassMask & (1u << i)) != 0;
                boar.rotation = carcass ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.identity;
                // A boar shows if its index is within the layout's count and either mask bit is
                // set. With alive = 0b101 and carcass = 0b010, boars 0, 1 and 2 show, and boar 1
                // lies on its side.
                boar.gameObject.SetActive(i < boarCount && ((boarAliveMask | boarCarcassMask) & (1u << i)) != 0);
            }
        }
        var local = LocalFaction;
        // This runs after the faction loop has positioned the chief proxy, so the hide always wins
        // in the same call.
        if (local != null && _proxies.TryGetValue($"f{local.FactionId}/chief", out var predictedChief))
        {
            // The local controller/camera replaces the snapshot-driven marker for the local chief.
            predictedChief.gameObject.SetActive(false);
        }
        // Once the store holds any tick, later TrackRenderStep calls start measuring distances.
        // Before that, they only seed the prior positions.
        if (_motionStore.LatestTick >= 0L)
            _hasPriorRenderedMotion = true;
    }

    /// <summary>
    /// Caches the caveman visual per transform, including a null result. GetCavemanProxy overwrites
    /// the null entry once it attaches the component.
    /// </summary>
    private MultiplayerCavemanProxyVisual GetCachedProxyVisual(Transform proxy)
    {
        if (!_proxyVisualCache.TryGetValue(proxy, out var cached))
        {
            cached = proxy.GetComponent<MultiplayerCavemanProxyVisual>();
            _proxyVisualCache[proxy] = cached;
        }

        return cached;
    }

    /// <summary>
    /// Records, in centimetres, the largest frame-to-frame jump of any tracked entity. A move from
    /// (0,0,0) to (0.3,0,0) counts as 30 cm. Calls are ignored until the store has a tick, and an
    /// index outside the prior-render buffer is ignored as well.
    /// </summary>
    private void TrackRenderStep(int entityIndex, Vector3 position)
    {
        if (_motionStore.LatestTick < 0L || entityIndex < 0 || entityIndex >= _priorRenderedMotion.Length)
            return;

        if (_hasPriorRenderedMotion)
        {
            _currentRenderStepCmMax = Math.Max(
                _currentRenderStepCmMax,
                Vector3.Distance(_priorRenderedMotion[entityIndex], position) * 100d);
        }

        // The position is stored even on the seeding pass, so the next frame has a baseline to
        // measure against.
        _priorRenderedMotion[entityIndex] = position;
    }

    /// <summary>
    /// Returns the proxy for a key and creates it on first use. For an existing key, the archetype
    /// and color are ignored, and only the label text is kept in sync.
    /// </summary>
    private Transform GetProxy(
        string key,
        ProxyVisualArchetype archetype,
        Color color,
        string label)
    {
        if (_proxies.TryGetValue(key, out var existing))
        {
            // The text is written only when it differs by ordinal comparison, which avoids
            // rewriting the TextMesh every snapshot.
            if (_proxyLabels.TryGetValue(key, out var existingLabel)
                && !string.Equals(existingLabel.text, label, StringComparison.Ordinal))
            {
                existingLabel.text = label;
            }

            return existing;
        }

        // The object name carries both the label and the key, so scene objects can be matched to
        // their dictionary entries.
        var proxy = CreateProxyFromArchetype(archetype, "Network " + label + " (" + key + ")", color);
        if (archetype.HasLabel)
        {
            var labelObject = new GameObject("Label");
            var labelRenderer = labelObject.AddComponent<TextMesh>();
            labelObject.transform.SetParent(proxy.transform, false);
            // The label floats 1.5 units above the proxy and uses BillboardLabel.
            labelObject.transform.localPosition = Vector3.up * 1.5f;
            labelRenderer.text = label;
            labelRenderer.anchor = TextAnchor.MiddleCenter;
            labelRenderer.characterSize = 0.18f;
            labelRenderer.color = Color.white;
            labelObject.AddComponent<BillboardLabel>();
            // Labels are registered only for archetypes that declare one, so a missing entry in
            // _proxyLabels is normal.
            _proxyLabels[key] = labelRenderer;
        }
        _proxies[key] = proxy.transform;
        return proxy.transform;
    }

    /// <summary>
    /// Resource-station proxies skip the archetype path. Their look comes entirely from
    /// ResourceSourceVisual, and they carry the collision-isolation component.
    /// </summary>
    private Transform GetResourceSourceProxy(string key)
    {
        if (_proxies.TryGetValue(key, out var existing))
            return existing;

        var proxy = new GameObject("Network Resource Source (" + key + ")");
        proxy.AddComponent<MultiplayerRenderProxyCollisionIsolation>();
        proxy.AddComponent<ResourceSourceVisual>();
        _proxies[key] = proxy.transform;
        return proxy.transform;
    }

    /// <summary>
    /// Keeps one blocker collider per berry station and one per wood station, six of each, at the
    /// layout's station positions. It needs both a snapshot and a cached layout.
    /// </summary>
    private void SyncClientLocomotionBlockers()
    {
        if (_snapshot == null || _snapshotLayout == null)
            return;
        const int stationsPerResource = 6;
        for (int i = 0; i < stationsPerResource; i++)
        {
            SyncClientResourceStationBlocker(
                _clientBerryStationBlockers,
                i,
                ToVector3(_snapshotLayout.GetResourceStationPosition("berries", i)),
                "Berries");
            SyncClientResourceStationBlocker(
                _clientWoodStationBlockers,
                i,
                ToVector3(_snapshotLayout.GetResourceStationPosition("wood", i)),
                "Wood");
        }
    }

    /// <summary>
    /// Creates the blocker for a station on first use, under a single root parented to this object.
    /// Every call then moves the blocker and re-reads whether stations block locomotion.
    /// </summary>
    private void SyncClientResourceStationBlocker(
        BoxCollider[] blockers,
        int stationIndex,
        Vector3 position,
        string resourceName)
    {
        // A missing array or an out-of-range index is ignored, so the arrays must hold at least
        // six entries to cover every station.
        if (blockers == null || stationIndex < 0 || stationIndex >= blockers.Length)
            return;
        var blocker = blockers[stationIndex];
        if (blocker == null)
        {
            if (_clientLocomotionCollisionRoot == null)
            {
                var root = new GameObject("Client Locomotion Collision World");
                root.transform.SetParent(transform, false);
                _clientLocomotionCollisionRoot = root.transform;
            }

            var blockerObject = new GameObject(
                string.Format("{0} Station {1} Blocker", resourceName, stationIndex));
            blockerObject.transform.SetParent(_clientLocomotionCollisionRoot, false);
            blocker = blockerObject.AddComponent<BoxCollider>();
            MultiplayerCollisionModel.ConfigureResourceStation(blocker);
            IsolatePresentationProxyFromServerMotors(blocker);
            blockers[stationIndex] = blocker;
        }

        blocker.transform.position = position;
        // Scale is reset to one so that the collider keeps the size ConfigureResourceStation gave
        // it.
        blocker.transform.localScale = Vector3.one;
        blocker.enabled = MultiplayerCollisionModel.ResourceStationBlocksLocomotion();
    }

    /// <summary>
    /// Creates a stockpile proxy once per key, then moves it and applies the camp amount on every
    /// snapshot.
    /// </summary>
    private void ApplyStockpile(string key, Vector3 position, CampResourceKind kind, int amount)
    {
        if (!_proxies.TryGetValue(key, out var proxy))
        {
            var go = new GameObject(string.Format("Network {0} Stockpile ({1})", kind, key));
            go.AddComponent<MultiplayerRenderProxyCollisionIsolation>();
            go.AddComponent<CampStockpileVisual>();
            proxy = go.transform;
            _proxies[key] = proxy;
        }
        proxy.position = position;
        proxy.GetComponent<CampStockpileVisual>()?.Apply(kind, amount);
    }

    /// <summary>
    /// Sets up the proxy's collider according to its kind. None removes the collider,
    /// SolidPrimitive keeps the primitive's collider but disabled, and any other kind ends up with
    /// a configured capsule.
    /// </summary>
    private static void ConfigureProxyCollider(GameObject proxy, ProxyColliderKind colliderKind)
    {
        var collider = proxy.GetComponent<Collider>();
        if (colliderKind == ProxyColliderKind.None)
        {
            if (collider != null)
            {
                // Destroy takes effect only later in the frame, so the collider is disabled first
                // to stop it acting until then.
                collider.enabled = false;
                UnityEngine.Object.Destroy(collider);
            }
            return;
        }

        if (colliderKind == ProxyColliderKind.SolidPrimitive)
        {
            if (collider != null)
                collider.enabled = false;
            return;
        }

        // A non-capsule collider, such as a primitive's box, is removed and replaced with a
        // capsule.
        var capsule = collider as CapsuleCollider;
        if (capsule == null)
        {
            if (collider != null)
            {
                collider.enabled = false;
                UnityEngine.Object.Destroy(collider);
            }
            capsule = proxy.AddComponent<CapsuleCollider>();
        }

        // Actor gets actor settings, and every other capsule kind gets boar settings.
        if (colliderKind == ProxyColliderKind.Actor)
            MultiplayerCollisionModel.ConfigureActor(capsule);
        else
            MultiplayerCollisionModel.ConfigureBoar(capsule);
        capsule.enabled = colliderKind == ProxyColliderKind.Actor
            ? MultiplayerCollisionModel.DynamicActorBlocksLocomotion()
            : MultiplayerCollisionModel.DynamicBoarBlocksLocomotion();
    }

    /// <summary>
    /// Wraps GetProxy for caveman archetypes and attaches the caveman visual exactly once. An
    /// archetype without CavemanVisual throws instead of returning a plain proxy.
    /// </summary>
    private Transform GetCavemanProxy(
        string key,
        ProxyVisualArchetype archetype,
        Color factionColor,
        string label,
        string visualKey)
    {
        if (!archetype.CavemanVisual)
        {
            throw new InvalidOperationException(
                "Archetype for '" + key + "' does not declare the caveman rig; create it with GetProxy, or set CavemanVisual on the archetype.");
        }

        var proxy = GetProxy(key, archetype, factionColor, label);
        // The label is recolored to the faction color on every call, not just at creation.
        if (_proxyLabels.TryGetValue(key, out var existingLabel))
            existingLabel.color = factionColor;
        // A cached visual means the proxy is already initialized, so the steps below run only the
        // first time.
        if (GetCachedProxyVisual(proxy) != null)
            return proxy;

        // The tribe visual config is loaded from Resources on first need and kept for later
        // proxies.
        if (_tribeVisualConfig == null)
            _tribeVisualConfig = Resources.Load<TribeVisualConfig>("TribeVisualConfig");
        if (proxy.GetComponent<ClubFleshTarget>() == null)
            proxy.gameObject.AddComponent<ClubFleshTarget>();
        var visual = proxy.gameObject.AddComponent<MultiplayerCavemanProxyVisual>();
        _proxyVisualCache[proxy] = visual;
        visual.Initialize(
            _tribeVisualConfig,
            visualKey,
            proxy.GetComponent<Renderer>(),
            factionColor);
        return proxy;
    }

    /// <summary>
    /// Rebuilds the roster text and faction title only when the snapshot or any roster array is a
    /// different instance. Changing an array in place does not trigger a rebuild.
    /// </summary>
    private void UpdateHudCache()
    {
        var localRosterColorKeys = MultiplayerBootstrap.LocalRosterColorKeys;
        var localRosterNames = MultiplayerBootstrap.LocalRosterNames;
        var localRosterPresence = MultiplayerBootstrap.LocalRosterPresence;
        if (ReferenceEquals(_hudSnapshot, _snapshot)
            && ReferenceEquals(_hudRosterColorKeys, localRosterColorKeys)
            && ReferenceEquals(_hudRosterNames, localRosterNames)
            && ReferenceEquals(_hudRosterPresence, localRosterPresence))
        {
            return;
        }

        _hudSnapshot = _snapshot;
        _hudRosterColorKeys = localRosterColorKeys;
        _hudRosterNames = localRosterNames;
        _hudRosterPresence = localRosterPresence;
        _hudRosterText = BuildRosterText(
            MultiplayerBootstrap.LocalTargetPlayerCount,
            localRosterColorKeys,
            localRosterNames,
            localRosterPresence,
            _snapshot);
        var local = LocalFaction;
        _hudFactionTitle = local == null
            ? "YOUR FACTION"
            : "YOUR " + DisplayColorName(local.ColorKey, local.FactionId) + " FACTION";
    }

    /// <summary>
    /// Draws the faction, island, command and network panels, anchored to the right screen edge,
    /// for clients that have a snapshot and a local faction.
    /// </summary>
    private void OnGUI()
    {
        // Content capture mode hides every HUD panel drawn here.
        if (ContentCaptureState.HudHidden)
            return;
        if (_snapshot == null || MultiplayerBootstrap.IsServerProcess)
            return;
        var local = LocalFaction;
        if (local == null)
            return;
        // The panel is 336 px wide and starts at Screen.width - 350, which leaves a 14 px right
        // margin.
        GUI.Box(new Rect(Screen.width - 350, 14, 336, 218), _hudFactionTitle);
        GUI.Label(new Rect(Screen.width - 334, 42, 308, 22),
            $"Camp: {local.BerriesAtCamp} berries  {local.WoodAtCamp} wood  {local.MeatAtCamp} meat");
        GUI.Label(new Rect(Screen.width - 334, 64, 308, 22),
            $"Fire: {(local.FireLit ? "lit" : local.FireBuilding ? "building" : "unlit")}");
        GUI.Label(new Rect(Screen.width - 334, 86, 308, 22),
            $"Island: {_snapshot.BerriesRemaining} berries  {_snapshot.WoodRemaining} wood  {_snapshot.BoarsRemaining} boars");
        GUI.Label(new Rect(Screen.width - 334, 108, 308, 22),
            "Time: " + (_snapshot.IsNight ? "night" : _snapshot.IsDusk ? "dusk" : "day"));
        GUI.Label(new Rect(Screen.width - 334, 132, 308, 88), _hudRosterText);

        GUI.Box(new Rect(Screen.width - 510, 240, 496, 44), _lastCommandStatus);

        string[] networkLines = BuildNetworkQualityHudLines(
            MultiplayerBootstrap.IsLocalSessionProcess,
            _hasDisplayNetworkSample,
            _displayReceiveHz,
            _displayAdaptiveDelayMs,
            _displayRenderStepP95,
            _displayHolds,
            _displayCorrectionP95,
            _displayHardCorrections);
        GUI.Box(new Rect(Screen.width - 350, 292, 336, 112), networkLines[0]);
        for (int i = 1; i < networkLines.Length; i++)
            GUI.Label(new Rect(Screen.width - 334, 296 + (i * 22), 308, 20), networkLines[i]);
    }

    /// <summary>
    /// Sends an inventory telemetry event stamped with the server tick. Zero deltas are dropped,
    /// positive deltas are tagged job_deposit and negative ones command_cost, so delta -3 with
    /// balance 7 is logged as command_cost.
    /// </summary>
    private void RecordInventoryDelta(int factionId, string resource, int delta, int balance)
    {
        if (delta == 0)
            return;
        _telemetry.Record("inventory_changed", new Newtonsoft.Json.Linq.JObject
        {
            ["resource"] = resource,
            ["delta"] = delta,
            ["balance"] = balance,
            ["reason"] = delta > 0 ? "job_deposit" : "command_cost"
        }, new TelemetryEventContext { FactionId = factionId.ToString() }, ServerTick);
    }

    /// <summary>
    /// Runs on clients only. It resets acceptance first, then wipes all snapshot-driven state so
    /// the new faction starts from a clean scene.
    /// </summary>
    private void HandleLocalFactionReassigned()
    {
        if (MultiplayerBootstrap.IsServerProcess)
            return;

        _remoteSessionClient?.ResetAcceptance();
        ResetClientSnapshot();
    }

    /// <summary>
    /// Returns the client to its pre-session state: snapshot, HUD caches, layout, motion and
    /// prediction, metrics, every proxy and the blocker world.
    /// </summary>
    private void ResetClientSnapshot()
    {
        _snapshot = null;
        DayNightCycle.AuthoritativeDayPhase = null;
        _hudSnapshot = null;
        _hudRosterColorKeys = null;
        _hudRosterNames = null;
        _hudRosterPresence = null;
        _hudFactionTitle = "YOUR FACTION";
        _hudRosterText = "Roster unavailable.";
        _snapshotLayout = null;
        _snapshotLayoutLandmarksReady = false;
        _berryProxyPoint = default;
        _woodProxyPoint = default;
        _ridgeProxyPoint = default;
        _boarProxyPoint = default;
        // Array.Clear zeroes the boar positions but keeps the array's length.
        System.Array.Clear(_boarProxyPositions, 0, _boarProxyPositions.Length);
        _clientScenePrepared = false;
        _snapshotReceiptLogged = false;
        _lastCommandStatus = "Disconnected. Waiting for a session.";
        ResetClientMotionAndPrediction();
        _networkSampleCadence.Reset();
        ResetMetricWindow();
        // Proxy objects are destroyed before the dictionaries are cleared, because after that
        // nothing would reference them.
        foreach (var proxy in _proxies.Values)
        {
            if (proxy != null)
                Destroy(proxy.gameObject);
        }
        _proxies.Clear();
        _proxyLabels.Clear();
        // The caches are keyed by transforms that were just destroyed, so they must be cleared
        // along with _proxies.
        _proxyVisualCache.Clear();
        _carriedVisualCache.Clear();
        _proxyRendererCache.Clear();
        ResetHordePresentation();
        DestroyClientLocomotionCollisionWorld();
    }

    private void DestroyClientLocomotionCollisionWorld()
    {
        // The blocker slots are nulled first, so SyncClientResourceStationBlocker creates new
        // blockers under a new root next time.
        System.Array.Clear(_clientBerryStationBlockers, 0, _clientBerryStationBlockers.Length);
        System.Array.Clear(_clientWoodStationBlockers, 0, _clientWoodStationBlockers.Length);
        if (_clientLocomotionCollisionRoot == null)
            return;

        var mutableIsland = _clientLocomotionCollisionRoot.gameObject;
        _clientLocomotionCollisionRoot = null;
        // The root is deactivated at once because Destroy only takes effect later in the frame. In
        // edit mode, DestroyImmediate is used instead.
        mutableIsland.SetActive(false);
        if (Application.isPlaying)
            Destroy(mutableIsland);
        else
            UnityEngine.Object.DestroyImmediate(mutableIsland);
    }

    /// <summary>
    /// Prepares motion presentation for a new match without tearing down the session.
    /// </summary>
    private void RestartMotionPresentationForMatchStart()
    {
        _motionStore.ResetForMatchStart(_motionStoreOwnerId);
        // Clearing this flag makes the first frame after a restart only seed TrackRenderStep, so
        // the jump from old positions is not counted.
        _hasPriorRenderedMotion = false;
        _lastMotionReceivedAt = 0d;
        _motionStreamStartTick = -1L;
        _motionStreamAdvanceLogged = false;
        _lastTransportSmokeTick = -1L;
        _lastReconciledSimulationTick = -1L;
        _hasAuthoritativeMotionFrame = false;
    }

    /// <summary>
    /// Clears all motion, input and prediction state after a disconnect. Sequence counters go back
    /// to zero, and tick and timestamp fields go back to -1, which marks them as not yet seen.
    /// </summary>
    private void ResetClientMotionAndPrediction()
    {
        _authoritativeMotionClock.Clear();
        ResetMotionStoreForDisconnect();
        _lastMotionReceivedAt = 0d;
        _hasPriorRenderedMotion = false;
        _ownerInputClock.Clear();
        _predictionHistory.Clear();
        _hasAuthoritativeFactionSnapshot = false;
        _hasAuthoritativeMotionFrame = false;
        _motionStreamStartTick = -1L;
        _motionStreamAdvanceLogged = false;
        _lastTransportSmokeTick = -1L;
        _predictionInitialized = false;
        _ownerAuthoritativeDown = false;
        _lastPredictionDeficit = 0;
        _lastInputBatchSentAt = -1d;
        _lastNetDiagSendWarnAt = -1d;
        _inputDeficitTicksMax = 0;
        _leadSeededFromJoinRtt = false;
        _hasDisplayNetworkSample = false;
        _clientInputTick = 0u;
        _lastReconciledSimulationTick = -1L;
        _clientInputSequence = 0u;
        _clientActionSequence = 0u;
        _lastReconciledInputSequence = 0u;
        _latestServerTick = 0L;
        _pendingChiefAxes = Vector2.zero;
        _pendingChiefSprint = false;
        _pendingChiefJump = false;
        _pendingChiefYaw = 0f;
        _pendingChiefPitch = 0f;
        _lastChiefIntentSampleAt = -1d;
        _hasChiefIntentSample = false;
        _lastPredictedInput = default;
        _hasLastPredictedInput = false;
        // The chief references are dropped so that prediction binds to a new chief transform after
        // reconnecting.
        _predictedChiefTransform = null;
        _clientChiefController = null;
        _clientChiefCollision = null;
        _hasPendingAuthoritativeYaw = false;
        _pendingAuthoritativeYaw = 0f;
        _visualCorrectionOffset = Vector3.zero;
        _visualCorrectionRemaining = 0f;
    }

    /// <summary>
    /// Shows horde bugs from replicated entities. Nothing happens until the replication peer has a
    /// baseline.
    /// </summary>
    private void ApplyHordeBugPresentation(double renderServerTime)
    {
        var peer = _sessionClient?.ReplicationPeer;
        if (peer == null || !peer.HasBaseline)
            return;
        peer.CopyEntities(_hordeEntityScratch);
        // _bugProxySeen marks, for each logical index, whether a bug entity appeared in this pass.
        // Every unmarked proxy is hidden by the final loop.
        _bugProxySeen.Clear();
        for (int i = 0; i < _bugProxies.Count; i++)
            _bugProxySeen.Add(false);
        for (int i = 0; i < _hordeEntityScratch.Count; i++)
        {
            var entity = _hordeEntityScratch[i];
            if (entity.Kind != AuthoritativeEntityKind.Bug || entity.LogicalIndex < 0)
                continue;
            var proxy = GetBugProxy(entity.LogicalIndex);
            // The seen list grows to cover logical indices beyond the proxy count it started with.
            while (_bugProxySeen.Count <= entity.LogicalIndex)
                _bugProxySeen.Add(false);
            _bugProxySeen[entity.LogicalIndex] = true;
            // Only alive, non-dormant bugs with a sampled pose are moved and shown. If sampling
            // fails, the proxy keeps its last state.
            if (entity.Lifecycle == EntityLifecycleState.Alive && !entity.Dormant)
            {
                var pose = default(EntityMotionPose);
                if (_motionStore.TrySample(entity.Id, out pose))
                {
                    if (!proxy.gameObject.activeSelf)
                        proxy.gameObject.SetActive(true);
                    proxy.position = pose.Position;
                    proxy.rotation = Quaternion.Euler(0f, pose.Yaw, 0f);
                }
            }
            else if (proxy.gameObject.activeSelf)
            {
                proxy.gameObject.SetActive(false);
            }
        }
        // Proxies whose index had no bug entity this pass are deactivated.
        for (int i = 0; i < _bugProxies.Count; i++)
        {
            if (!_bugProxySeen[i] && _bugProxies[i] != null && _bugProxies[i].gameObject.activeSelf)
                _bugProxies[i].gameObject.SetActive(false);
        }
    }
}
