/*
 * Builds a combined mesh for copper golem statue blocks from entity model parts, choosing pose
 * from block state and rotating by facing. Each part's matrix is chained onto its parent's,
 * starting at a root placed at the block's bottom centre. Results are cached per id, pose and
 * direction.
 */
using System.Collections.Generic;
using UnityEngine;

public static class MinecraftCopperStatueModels {
	/// <summary>
	/// Cached geometry is kept and reused for the rest of the run; the empty fallback for a missing
	/// model is not stored, so it is tried again.
	/// </summary>
	static readonly Dictionary<string, MinecraftBlockModels.Geometry> cache = new Dictionary<string, MinecraftBlockModels.Geometry>();
	public static bool Supports(string id) { return id != null && id.EndsWith("copper_golem_statue", System.StringComparison.Ordinal); }
	static string Value(Dictionary<string,string> state, string name, string fallback) { string value; return state == null || !state.TryGetValue(name, out value) ? fallback : value; }
	/// <summary>
	/// Negates y and z and divides by 16, e.g. (8, 16, 4) becomes (0.5, -1, -0.25).
	/// </summary>
	static Vector3 V(float[] v) { return v == null ? Vector3.zero : new Vector3(v[0], -v[1], -v[2]) / 16f; }
	/// <summary>
	/// Angles are radians; since the rightmost rotation applies first, X turns, then Y, then Z,
	/// with y and z negated to match V.
	/// </summary>
	static Quaternion R(float[] r) { return r == null ? Quaternion.identity : Quaternion.AngleAxis(-r[2]*Mathf.Rad2Deg, Vector3.forward) * Quaternion.AngleAxis(-r[1]*Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(r[0]*Mathf.Rad2Deg, Vector3.right); }
	/// <summary>
	/// An id with none of the three words maps to plain "copper_golem".
	/// </summary>
	public static string Texture(string id) { return "copper_golem" + (id.Contains("oxidized") ? "_oxidized" : id.Contains("weathered") ? "_weathered" : id.Contains("exposed") ? "_exposed" : ""); }
	public static bool PrepareIcon(string id) { return MinecraftGuiAssets.Prepare<Texture2D>("MinecraftEntities/Textures/" + Texture(id)); }
	public static MinecraftBlockModels.Geometry Build(string id, Dictionary<string,string> state = null, bool item = false) {
		// Item renders always face south so icons look the same whatever state is passed.
		string pose = Value(state, "copper_golem_pose", "standing"), direction = item ? "south" : Value(state, "facing", "north");
		string key = id + "/" + pose + "/" + direction; MinecraftBlockModels.Geometry result; if (cache.TryGetValue(key, out result)) return result;
		MinecraftEntityModels.Model model = MinecraftEntityModels.Get("copper_golem" + (pose == "standing" ? "" : "_" + pose)); if (model == null) return new MinecraftBlockModels.Geometry { materials = new Material[0] };
		var transforms = new Dictionary<string, Matrix4x4>(); var combines = new List<CombineInstance>();
		Matrix4x4 root = Matrix4x4.TRS(new Vector3(.5f, 0f, .5f), Quaternion.LookRotation(MinecraftContainers.Direction(direction)), Vector3.one * model.scale * model.rootScale);
		foreach (var part in model.parts) {
			// A parent is found only if listed earlier in model.parts; otherwise the part hangs
			// from the root.
			Matrix4x4 parent, transform = (part.parent != null && transforms.TryGetValue(part.parent, out parent) ? parent : root) * Matrix4x4.TRS(V(part.offset), R(part.rotation), Vector3.one * part.scale);
			transforms[part.name] = transform; if (part.cubes.Length > 0) combines.Add(new CombineInstance { mesh = MinecraftEntityModels.Build(model, part), transform = transform });
		}
		// Parts merge into one submesh using their matrices, and the temporary per-part meshes are
		// destroyed once copied.
		var mesh = new Mesh { name = "26.3 copper statue " + key }; mesh.CombineMeshes(combines.ToArray(), true, true); foreach (var combine in combines) Object.Destroy(combine.mesh);
		result = new MinecraftBlockModels.Geometry { mesh = mesh, materials = new[] { MinecraftEntityModels.Material(Texture(id), null) } }; cache[key] = result; return result;
	}
}
