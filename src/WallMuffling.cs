/*
 * Lowers the volume of nearby effect sounds and adds a low-pass filter when a ray from the
 * listener to them is blocked. Tick drives it each frame: every quarter second Select ranks the
 * nearest eligible playing ZSFX instances into a fixed set of twelve slots, each followed slot
 * fades its muffling amount toward its last ray result, and one slot per frame is re-traced in
 * rotation. _selected maps each followed sound to its slot and must stay in step with the slots,
 * which is why Release clears both together. Protect and Forget let callers exclude the player's
 * own sounds and drop sources that go away, and Release() undoes everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace CyriBex.World;

/// <summary>
/// Muffles effect audio heard through a wall. A ray is cast toward a handful of the nearest live
/// effect sources; a source behind a wall fades its volume and low-pass cutoff down, and fades
/// back once the path is clear.
///
/// Sources are discovered by polling ZSFX.Instances.
/// </summary>
internal sealed class WallMuffling
{
  internal WallMuffling(AudioMan audio, int mask)
  {
    _mask = mask;
    // Without a master mixer the group list is empty, so IsEffects returns false for every source.
    _effects = audio.m_masterMixer ? audio.m_masterMixer.FindMatchingGroups("Effects/SFX") : [];
    for (int slot = 0; slot < _slots.Length; slot++)
      _slots[slot] = new();
  }

  /// <summary>
  /// One frame of muffling: refresh the nearest effect sources every quarter of a second, move the
  /// ones we follow toward their targets, then cast one ray for the next slot in rotation.
  /// </summary>
  internal void Tick(Vector3 listener, Transform player, ZDOID playerId, float now, float dt)
  {
    if (now >= _nextSelection)
    {
      // The next deadline counts from now, not from the previous deadline, so a long frame skips
      // missed passes instead of running several in a row.
      _nextSelection = now + MufflingRules.SelectionInterval;
      Select(listener, player, playerId);
    }

    // Drop a slot whose source stopped or changed its clip since the last frame.
    foreach (Slot slot in _slots)
      if (slot.Sound)
        if (!slot.Source || !slot.Source.isPlaying || slot.Clip != slot.Source.clip) Release(slot);
        else slot.Fade(dt);

    // Walk forward to the next live slot, so the cursor never waits out a dead frame once there is
    // somebody to measure. A quiet zone with every slot free casts no ray.
    for (int offset = 0; offset < _slots.Length; offset++)
    {
      Slot slot = _slots[_nextRay];
      // The cursor advances past empty slots as well. With slots 3 and 7 live and the cursor at 4,
      // slot 7 is traced this frame and the cursor rests at 8.
      _nextRay = (_nextRay + 1) % _slots.Length;
      if (!slot.Sound) continue;
      Trace(slot, listener);
      break;
    }
  }

  /// <summary>
  /// Keep the twelve nearest eligible effect sources. A source keeps its slot for as long as it is
  /// chosen; sources that drop out of the list are released and newcomers take the free slots.
  /// </summary>
  private void Select(Vector3 listener, Transform player, ZDOID playerId)
  {
    int found = 0;
    foreach (var instance in ZSFX.Instances)
    {
      // Unity's truth test also skips instances whose object has been destroyed.
      if (instance is not ZSFX sound || !sound) continue;
      AudioSource source = sound.m_audioSource;
      if (!source || !source.clip || !source.isPlaying) continue;
      // Sounds of these two caption kinds are never muffled.
      if (sound.m_captionType is ClosedCaptions.CaptionType.Dialogue
                              or ClosedCaptions.CaptionType.Text) continue;

      Vector3 offset = source.transform.position - listener;
      float sqrDistance = offset.sqrMagnitude;
      float reach = Mathf.Min(MufflingRules.Reach, source.maxDistance);
      // Squared distances avoid a square root. A source counts only within the smaller of 35 units
      // and its own maxDistance, and only beyond 0.35 units, the same margin Trace leaves short of
      // the source.
      if (sqrDistance > reach * reach || sqrDistance < MufflingRules.EndClearance * MufflingRules.EndClearance) continue;

      // The rank is where this source would sit among the candidates found so far, ordered by
      // distance. A negative rank skips the source.
      int rank = MufflingRules.NearestIndex(_distances, found, sqrDistance);
      if (rank < 0) continue;

      bool own = _own.ContainsKey(sound) || sound.transform.IsChildOf(player) ||
                 (playerId != ZDOID.None && sound.m_sfxCreator == playerId);
      bool eligible = MufflingRules.Eligible(
        true, source.spatialBlend > 0f, IsEffects(source), own,
        source.loop, source.clip.length / Mathf.Max(Mathf.Abs(source.pitch), 0.01f));
      if (!eligible || NetOwnerIsPlayer(sound, playerId)) continue;

      // A source that already carries a low-pass filter of somebody else's is only kept once it is
      // followed here.
      if (!_selected.ContainsKey(sound) && source.TryGetComponent<AudioLowPassFilter>(out _)) continue;

      // This shifts the entries from rank onward down one place. With found = 3 and rank = 1, two
      // entries move from 1..2 to 2..3. With the list full at twelve, rank 4 moves seven entries
      // and the farthest one falls off.
      int tail = Math.Min(found, _nearest.Length - 1) - rank;
      Array.Copy(_nearest, rank, _nearest, rank + 1, tail);
      Array.Copy(_distances, rank, _distances, rank + 1, tail);
      _nearest[rank] = new() { Sound = sound, Source = source };
      _distances[rank] = sqrDistance;
      // found never exceeds twelve, so the list keeps only the nearest twelve.
      found = Math.Min(found + 1, _nearest.Length);
    }

    // Selected is recomputed on every pass, so a source keeps its slot only while it is still
    // among the nearest twelve.
    foreach (Slot slot in _slots)
      slot.Selected = false;
    for (int rank = 0; rank < found; rank++)
      if (_selected.TryGetValue(_nearest[rank].Sound, out Slot tracked)) tracked.Selected = true;

    // Release whatever has drifted out of the cast list, so the slot is free for the new arrivals
    // underneath it.
    foreach (Slot slot in _slots)
      if (slot.Sound is not null && !slot.Selected) Release(slot);

    // Hand the nearest newcomers the slots that were just freed, in order.
    int open = 0;
    for (int rank = 0; rank < found; rank++)
    {
      // There are at most twelve candidates and twelve slots, and each already-followed candidate
      // holds its own slot, so a free slot is left for every newcomer.
      Candidate chosen = _nearest[rank];
      if (_selected.ContainsKey(chosen.Sound)) continue;
      while (_slots[open].Sound) open++;
      Slot slot = _slots[open++];
      slot.Sound = chosen.Sound;
      slot.Source = chosen.Source;
      slot.Clip = chosen.Source.clip;
      _selected.Add(slot.Sound, slot);
    }

    // Clearing the candidates means the array holds no references to sounds between passes.
    Array.Clear(_nearest, 0, found);
  }

  /// <summary>
  /// Whether this source is routed through the game's Effects/SFX group.
  /// </summary>
  private bool IsEffects(AudioSource source)
  {
    // A source counts as an effect only if its output group is one of the groups found in the
    // constructor.
    AudioMixerGroup group = source.outputAudioMixerGroup;
    if (!group) return false;
    foreach (AudioMixerGroup effects in _effects)
      if (group == effects) return true;
    return false;
  }

  /// <summary>
  /// Whether the sound's own network object is owned by the provided player.
  /// </summary>
  private static bool NetOwnerIsPlayer(ZSFX sound, ZDOID playerId)
  {
    if (playerId == ZDOID.None) return false;
    ZNetView view = sound.GetComponentInParent<ZNetView>();
    if (!view || !view.IsValid()) return false;
    ZDO zdo = view.GetZDO();
    // The player owns the object only when both owner values stored on its ZDO match the player's
    // ZDOID.
    return zdo.GetLong(ZDOVars.s_ownerZDOUserId) == playerId.UserID &&
           zdo.GetLong(ZDOVars.s_ownerZDOId) == playerId.ID;
  }

  /// <summary>
  /// One ray from the listener to this slot's source. When it is blocked, the source is marked as
  /// muffled and, the first time, given a low-pass filter of its own.
  /// </summary>
  private void Trace(Slot slot, Vector3 listener)
  {
    Vector3 direction = slot.Source.transform.position - listener;
    float length = direction.magnitude;
    // The ray stops 0.35 units short of the source, so geometry right at the source does not
    // count. Trigger colliders are ignored.
    slot.Blocked = length > MufflingRules.EndClearance && Physics.Raycast(
      listener, direction / length, out RaycastHit hit, length - MufflingRules.EndClearance, _mask,
      QueryTriggerInteraction.Ignore) &&
      BlocksSource(hit.collider.transform, slot.Source.transform);

    // A source that already has a low-pass filter of somebody else's is left unmuffled.
    if (!slot.Blocked || slot.Filter) return;
    // This check runs after the slot.Filter test, so a filter this slot added is never mistaken
    // for a foreign one.
    if (slot.Source.TryGetComponent<AudioLowPassFilter>(out _)) { slot.Blocked = false; return; }
    slot.Filter = slot.Source.gameObject.AddComponent<AudioLowPassFilter>();
    // The filter starts fully open at 22000 Hz. Fade then moves the cutoff through
    // MufflingRules.Cutoff as Amount grows.
    slot.Filter.cutoffFrequency = MufflingRules.ClearHz;
  }

  /// <summary>
  /// Whether this hit collider counts as a wall between the listener and the source.
  /// </summary>
  private static bool BlocksSource(Transform hit, Transform source)
  {
    // A hit collider that is the source itself or one of its parents is the sound's own object,
    // not a wall.
    if (source.IsChildOf(hit)) return false;
    // Trees and logs never count as cover.
    if (hit.GetComponentInParent<TreeBase>() || hit.GetComponentInParent<TreeLog>()) return false;
    // A sound on the same network object as the piece that was hit is that piece's own.
    ZNetView wall = source.GetComponentInParent<ZNetView>();
    // A source with no ZNetView is blocked by any qualifying hit.
    return !wall || wall != hit.GetComponentInParent<ZNetView>();
  }

  /// <summary>
  /// The slot following this source, or null.
  /// </summary>
  internal Slot Find(ZSFX sound) => _selected.TryGetValue(sound, out Slot slot) ? slot : null;

  /// <summary>
  /// Mark the sounds under these effects as the player's own, so they are never muffled, and let
  /// go of any that are currently followed.
  /// </summary>
  internal void Protect(GameObject[] effects)
  {
    foreach (GameObject effect in effects)
      if (effect)
      {
        // Inactive children are included, and the shared buffer avoids allocating a list for each
        // call.
        effect.GetComponentsInChildren(true, _ownBuffer);
        foreach (ZSFX sound in _ownBuffer)
        {
          // The dictionary is used as a set, and the byte value is unused.
          _own[sound] = default;
          Forget(sound);
        }
        _ownBuffer.Clear();
      }
  }

  /// <summary>
  /// A source is going away: stop following it, and when it is destroyed, drop its protection too.
  /// </summary>
  internal void Forget(ZSFX sound, bool destroyed = false)
  {
    if (destroyed) _own.Remove(sound);
    if (_selected.TryGetValue(sound, out Slot slot)) Release(slot);
  }

  /// <summary>
  /// Rewind the slot's own contribution and let it go, destroying any filter this slot created.
  /// </summary>
  private void Release(Slot slot)
  {
    // Volume is restored before the fields are cleared, because Restore needs Source and Level.
    slot.Restore();
    AudioLowPassFilter own = slot.Filter;
    if (own)
    {
      // Destroy takes effect later in the frame, so the filter is disabled first to stop filtering
      // at once.
      own.enabled = false;
      UnityEngine.Object.Destroy(own);
    }

    // The entry is removed while slot.Sound still holds the key.
    _selected.Remove(slot.Sound);
    slot.Sound = null;
    slot.Source = null;
    slot.Filter = null;
    slot.Clip = null;
    slot.Amount = 0f;
    slot.Blocked = false;
    slot.Level = default;
  }

  /// <summary>
  /// Restore every followed source and forget all protected ones.
  /// </summary>
  internal void Release()
  {
    foreach (Slot slot in _slots)
      if (slot.Sound is not null) Release(slot);
    _own.Clear();
  }

  /// <summary>
  /// One followed source: how far it is muffled, whether its last ray was blocked, and the volume
  /// bookkeeping needed to undo the muffling.
  /// </summary>
  internal sealed class Slot
  {
    internal ZSFX Sound;
    internal AudioSource Source;
    internal AudioLowPassFilter Filter;
    internal AudioClip Clip;
    /// <summary>
    /// Amount is the muffling strength that Fade blends toward Blocked. At 0, the volume is
    /// restored.
    /// </summary>
    internal float Amount;
    internal bool Blocked, Selected;
    /// <summary>
    /// Level holds what MufflingRules.Volume needs to undo this slot's volume change.
    /// </summary>
    internal MufflingRules.Volume Level;

    internal void Restore()
    {
      if (!Source) return;
      float volume = Source.volume;
      float restored = Level.Restore(volume);
      if (restored != volume) Source.volume = restored;
    }

    internal void Apply()
    {
      if (!Source) return;
      float volume = Source.volume;
      float muffled = Level.Apply(volume, Amount);
      if (muffled != volume) Source.volume = muffled;
    }

    internal void Fade(float dt)
    {
      float blend = MufflingRules.Blend(Amount, Blocked, dt);
      if (Amount == blend) return;
      Amount = blend;
      if (Filter) Filter.cutoffFrequency = MufflingRules.Cutoff(Amount);
      // At zero the original volume is put back. Otherwise the volume is scaled for the current
      // Amount.
      if (Amount == 0f) Restore();
      else Apply();
    }
  }

  /// <summary>
  /// _mask is the layer mask passed to every ray.
  /// </summary>
  private readonly int _mask;
  private readonly AudioMixerGroup[] _effects;
  private readonly Slot[] _slots = new Slot[MufflingRules.SourceLimit];
  /// <summary>
  /// _nextRay is the rotating cursor that picks which slot Tick traces next.
  /// </summary>
  private int _nextRay;
  /// <summary>
  /// _nextSelection is the time of the next Select pass.
  /// </summary>
  private float _nextSelection;

  // Sounds the player's own effects played; these are never muffled.
  private readonly Dictionary<ZSFX, byte> _own = new(64);
  private readonly List<ZSFX> _ownBuffer = new(16);

  // What is currently followed, by sound rather than by slot: a slot is reused for a new source
  // the moment its old one moves out of the cast list.
  private readonly Dictionary<ZSFX, Slot> _selected = new(MufflingRules.SourceLimit);

  // The twelve nearest of the candidates found this pass, kept in order of distance while they
  // are found.
  private readonly Candidate[] _nearest = new Candidate[MufflingRules.SourceLimit];
  /// <summary>
  /// _distances[i] is the squared distance of _nearest[i], and the two arrays are shifted together.
  /// </summary>
  private readonly float[] _distances = new float[MufflingRules.SourceLimit];

  private struct Candidate
  {
    internal ZSFX Sound;
    internal AudioSource Source;
  }
}
