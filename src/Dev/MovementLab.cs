namespace SakuraSanctuary.Dev;

using System.Collections;
using System.Linq;
using SakuraSanctuary.Game;
using UnityEngine;
using Object = UnityEngine.Object;

/// Drives the player with the game's own input so the movement can be read out:
/// exactly what running speed is, how sprinting changes it, how long the bar
/// lasts, how high a jump goes from each state, and how a wall climb behaves.
public static class MovementLab
{
	/// <summary>
	/// The invariant culture keeps a '.' decimal separator in the log on any system locale.
	/// </summary>
	static string F(float v) => v.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

	static GameObject Box(string name, Vector3 center, Vector3 size, Quaternion rot, Transform parent, PhysicsMaterial pm)
	{
		var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
		go.name = name;
		// NameToLayer returns -1 if the layer is absent, and assigning -1 to layer throws.
		go.layer = LayerMask.NameToLayer("Map");
		go.transform.SetParent(parent, false);
		go.transform.SetPositionAndRotation(center, rot);
		go.transform.localScale = size;
		if (pm != null) go.GetComponent<Collider>().sharedMaterial = pm;
		// Built only as a fallback for a material; the built library is not stored anywhere.
		var lib = MaterialLibrary.Current ?? MaterialLibrary.Build("spring");
		go.GetComponent<MeshRenderer>().sharedMaterial = lib.Get("rock");
		return go;
	}

	public static IEnumerator Run(AutoDriver d)
	{
		var f = SanctuaryRuntime.LastFrame;
		var c = Character.localCharacter;

		// an open strip 120m deep with a wall 40m out: the wall is the test
		// surface for climbing
		var rig = new GameObject("SakuraMovementLab").transform;
		// Raised 60 m above the start, so the test strip stays clear of the level geometry.
		var start = f.Start + Vector3.up * 60f;
		var rot = f.Rotation;
		var fwd = f.Forward;
		var right = f.DirToWorld(Vector3.right);
		Box("floor", start + fwd * 50f - Vector3.up * 0.5f, new Vector3(30, 1, 120), rot, rig, f.GroundMaterial);
		// The wall is 2 m deep and centred 40 m out, so its near face is at 39 m.
		Box("wall", start + fwd * 40f + Vector3.up * 35f, new Vector3(30, 70, 2), rot, rig, f.GroundMaterial);
		// Syncs the new colliders at once, so a warp made right after lands on them rather than
		// falling through.
		Physics.SyncTransforms();

		yield return new WaitForSecondsRealtime(1f);

		// --- running speed, walking vs sprinting, measured over a sustained stretch ---
		foreach (var sprint in new[] { false, true })
		{
			DevTools.WarpLocal(start + fwd * -8f + right * -8f + Vector3.up * 1.2f);
			yield return new WaitForSecondsRealtime(2.5f);
			Refill(c);
			c.data.lookValues = HelperFunctions.DirectionToLook(fwd);
			InputOverride.Active = true;
			InputOverride.Move = Vector2.up;
			InputOverride.Sprint = sprint;
			// One second of acceleration first, so only steady speed is measured.
			yield return new WaitForSecondsRealtime(1f);
			var p0 = c.Center;
			var t0 = Time.time;
			yield return new WaitForSecondsRealtime(2f);
			// Only horizontal distance counts, so slopes and bobbing do not add to the speed.
			var speed = Vector3.ProjectOnPlane(c.Center - p0, Vector3.up).magnitude / (Time.time - t0);
			InputOverride.Release();
			d.Note($"movement: {(sprint ? "sprint" : "walk")} speed {F(speed)} m/s, stamina left {F(c.GetTotalStamina())}");
		}

		// --- jump height: standing, moving, sprinting, each rising to its own apex ---
		foreach (var mode in new[] { 0, 1, 2 }) // 0 stand, 1 run, 2 sprint
		{
			DevTools.WarpLocal(start + fwd * -8f + right * 6f + Vector3.up * 1.2f);
			yield return new WaitForSecondsRealtime(2.5f);
			Refill(c);
			c.data.lookValues = HelperFunctions.DirectionToLook(fwd);
			InputOverride.Active = true;
			// Standing mode sets Move to zero here; movement is only switched on after the jump
			// frame, so the take-off is from standstill.
			InputOverride.Move = mode == 0 ? Vector2.zero : Vector2.up;
			InputOverride.Sprint = mode == 2;
			yield return new WaitForSecondsRealtime(mode == 0 ? 0.3f : 1.5f);
			var p0 = c.Center;
			var apex = p0.y;
			InputOverride.Jump = true;
			yield return null;
			InputOverride.Move = mode == 0 ? Vector2.up : InputOverride.Move;
			var t0 = Time.time;
			var leftGround = false;
			// let it fly until it lands, tracking the peak
			while (Time.time - t0 < 3f)
			{
				apex = Mathf.Max(apex, c.Center.y);
				if (!c.data.isGrounded) leftGround = true;
				// The 0.2 s floor and the leftGround flag stop the grounded state on the first
				// frames from ending the loop too early.
				if (leftGround && c.data.isGrounded && Time.time - t0 > 0.2f) break;
				yield return null;
			}
			var landed = c.Center;
			InputOverride.Release();
			d.Note($"jump {(mode == 0 ? "standing" : mode == 1 ? "running" : "sprinting")}: reach " +
				$"{F(Vector3.ProjectOnPlane(landed - p0, Vector3.up).magnitude)} m, apex +{F(apex - p0.y)} m, " +
				$"air {F(Time.time - t0)} s");
		}

		// --- wall climbing: walk at a vertical surface, forward + look up, and see
		//     how far it gets before the stamina bar empties and it lets go ---
		// the wall's face is 39m out from this spawn, so stop just short of it
		foreach (var sprint in new[] { false, true })
		{
			// 38.4 m puts the spawn 0.6 m from the wall's face; the two runs sit on separate
			// lanes.
			DevTools.WarpLocal(start + fwd * 38.4f + right * (sprint ? 8f : -8f) + Vector3.up * 1.2f);
			yield return new WaitForSecondsRealtime(2.5f);
			Refill(c);
			c.data.lookValues = HelperFunctions.DirectionToLook(fwd + Vector3.up * 0.3f);
			InputOverride.Active = true;
			InputOverride.Move = Vector2.up;
			InputOverride.Sprint = false; // start it normally, switch below
			yield return null;
			// start the wall grab directly
			c.refs.climbing.TryToStartWallClimb(true, fwd, false, 1.25f);
			yield return new WaitForSecondsRealtime(0.3f);
			// now switch sprint on: does holding it while climbing do anything?
			InputOverride.Sprint = sprint;
			var y0 = c.Center.y;
			var t0 = Time.time;
			var stam0 = c.GetTotalStamina();
			// NaN marks a bar that never emptied, and is logged as NaN.
			var yAtEmpty = float.NaN;
			var tAtEmpty = 0f;
			var peak = y0;
			var trace = new System.Text.StringBuilder();
			var nextTrace = 0f;
			while (Time.time - t0 < 40f)
			{
				peak = Mathf.Max(peak, c.Center.y);
				if (Time.time - t0 >= nextTrace)
				{
					trace.Append($" [{F(Time.time - t0)}s y+{F(c.Center.y - y0)} st {F(c.GetTotalStamina())} climb {c.data.isClimbing}]");
					nextTrace += 1f;
				}
				if (float.IsNaN(yAtEmpty) && c.GetTotalStamina() <= 0.001f)
				{
					yAtEmpty = c.Center.y - y0;
					tAtEmpty = Time.time - t0;
				}
				// The first second is ignored, so a grab still settling does not count as a fall.
				if (!c.data.isClimbing && Time.time - t0 > 1f) break;
				yield return null;
			}
			InputOverride.Release();
			d.Note($"climb {(sprint ? "sprint" : "normal")}: start stamina {F(stam0)}, height at empty bar " +
				$"{F(yAtEmpty)} m after {F(tAtEmpty)} s, peak +{F(peak - y0)} m, fell off after " +
				$"{F(Time.time - t0)} s");
			d.Note("climb trace" + trace);
			yield return new WaitForSecondsRealtime(4f);
		}
		Object.Destroy(rig.gameObject);
	}

	/// <summary>
	/// Clears status effects, fills stamina to max and stops body motion, so each trial starts the
	/// same.
	/// </summary>
	static void Refill(Character c)
	{
		c.refs.afflictions.ClearAllStatus(true, true);
		c.data.currentStamina = c.GetMaxStamina();
		c.refs.ragdoll.HaltBodyVelocity(true);
	}
}
