// Stands in for Unity's 3D physics, reduced to what the battle uses: sphere and box colliders on the play plane
// (x/y; z ignored; a box turns with its object about z for overlaps and sweeps, box against box stays axis-aligned), triggers (OnTriggerEnter/Stay/Exit each fixed step between
// overlapping colliders where one is a trigger and one has a Rigidbody), Rigidbody velocity/MovePosition applied at
// the physics step (no gravity, no collision response: the game moves its units itself), sphere casts and overlaps.
// As in the Unity 4 era, sweeps ignore colliders that already overlap the sphere at the start; hits are returned
// nearest first, and triggers are hit by queries. Trigger messages also reach disabled scripts; a collider that is
// disabled or destroyed while touching gets no OnTriggerExit.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
	public struct LayerMask
	{
		static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "MyUI", "AdventureMap", "CoreGameEntity" };
		public int value;
		public static implicit operator int(LayerMask m) { return m.value; }
		public static implicit operator LayerMask(int v) { return new LayerMask { value = v }; }
		public static int NameToLayer(string layerName) { return string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName); }
	}

	public struct RaycastHit
	{
		public Collider collider { get; internal set; }
		public float distance { get; internal set; }
		public Vector3 point { get; internal set; }
		public Vector3 normal { get; internal set; }
	}

	public abstract class Collider : Component
	{
		bool _enabled = true;
		public bool enabled { get { return _enabled; } set { _enabled = value; } }
		public bool isTrigger { get; set; }
		public Rigidbody attachedRigidbody
		{
			get
			{
				for (Transform t = transform; t != null; t = t.parent)
				{
					Rigidbody r = t.gameObject.GetComponent(typeof(Rigidbody)) as Rigidbody;
					if (r != null) return r;
				}
				return null;
			}
		}
		internal bool Live { get { return _enabled && !_destroyed && gameObject.activeInHierarchy; } }
		internal Vector2 Center2 { get { return transform.TransformPoint(LocalCenter); } }
		internal abstract Vector3 LocalCenter { get; }
		/// <summary>Half extents on the plane for boxes; (r, r) for spheres.</summary>
		internal abstract Vector2 Half { get; }
		internal abstract bool IsSphere { get; }
		public Bounds bounds
		{
			get
			{
				Vector2 h = Half;
				return new Bounds(transform.TransformPoint(LocalCenter), new Vector3(h.x * 2, h.y * 2, IsSphere ? h.x * 2 : BoxDepth()));
			}
		}
		internal virtual float BoxDepth() { return 0f; }
		/// <summary>The point of the collider's bounds nearest to the given point.</summary>
		public Vector3 ClosestPointOnBounds(Vector3 position) { return bounds.ClosestPoint(position); }

		internal Vector2 ClosestPoint2(Vector2 p)
		{
			Vector2 c = Center2, h = Half;
			if (IsSphere)
			{
				Vector2 d = p - c;
				return d.magnitude <= h.x ? p : c + d.normalized * h.x;
			}
			Quaternion r = transform.rotation;
			Vector2 l = c + (Vector2)(Quaternion.Inverse(r) * (Vector3)(p - c));
			l = new Vector2(Mathf.Clamp(l.x, c.x - h.x, c.x + h.x), Mathf.Clamp(l.y, c.y - h.y, c.y + h.y));
			return c + (Vector2)(r * (Vector3)(l - c));
		}
		internal bool Overlaps(Collider o)
		{
			if (IsSphere && o.IsSphere) return (Center2 - o.Center2).magnitude < Half.x + o.Half.x;
			if (IsSphere) return (o.ClosestPoint2(Center2) - Center2).magnitude < Half.x;
			if (o.IsSphere) return o.Overlaps(this);
			Vector2 d = Center2 - o.Center2, h = Half + o.Half;
			return Math.Abs(d.x) < h.x && Math.Abs(d.y) < h.y;
		}
		internal bool OverlapsCircle(Vector2 p, float r) { return (ClosestPoint2(p) - p).magnitude < r; }

		/// <summary>Distance along dir at which a circle of radius r starting at o first touches this collider, or -1.</summary>
		internal float Sweep(Vector2 o, float r, Vector2 dir, float max)
		{
			if (OverlapsCircle(o, r)) return -1f;
			Vector2 c = Center2, h = Half;
			if (IsSphere) return RayCircle(o, dir, c, h.x + r, max);
			// In the box's own frame (turned about z).
			Quaternion back = Quaternion.Inverse(transform.rotation);
			o = c + (Vector2)(back * (Vector3)(o - c));
			dir = back * (Vector3)dir;
			float best = -1f;
			// Ray against the box grown by r on each side, then the four rounded corners.
			float t = RayBox(o, dir, c, h + new Vector2(r, r));
			if (t >= 0f)
			{
				Vector2 p = o + dir * t;
				if (Math.Abs(p.x - c.x) <= h.x + 1e-4f || Math.Abs(p.y - c.y) <= h.y + 1e-4f) best = t;
			}
			for (int i = 0; i < 4; i++)
			{
				Vector2 corner = c + new Vector2(i % 2 == 0 ? -h.x : h.x, i < 2 ? -h.y : h.y);
				float tc = RayCircle(o, dir, corner, r, max);
				if (tc >= 0f && (best < 0f || tc < best)) best = tc;
			}
			return best <= max ? best : -1f;
		}
		static float RayCircle(Vector2 o, Vector2 d, Vector2 c, float r, float max)
		{
			Vector2 m = o - c;
			float b = Vector2.Dot(m, d), cc = m.sqrMagnitude - r * r;
			if (cc > 0f && b > 0f) return -1f;
			float disc = b * b - cc;
			if (disc < 0f) return -1f;
			float t = Math.Max(0f, -b - (float)Math.Sqrt(disc));
			return t <= max ? t : -1f;
		}
		static float RayBox(Vector2 o, Vector2 d, Vector2 c, Vector2 h)
		{
			float tmin = 0f, tmax = float.MaxValue;
			for (int a = 0; a < 2; a++)
			{
				float oo = a == 0 ? o.x : o.y, dd = a == 0 ? d.x : d.y, lo = (a == 0 ? c.x - h.x : c.y - h.y), hi = (a == 0 ? c.x + h.x : c.y + h.y);
				if (Math.Abs(dd) < 1e-8f) { if (oo < lo || oo > hi) return -1f; continue; }
				float t1 = (lo - oo) / dd, t2 = (hi - oo) / dd;
				if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
				tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
				if (tmin > tmax) return -1f;
			}
			return tmin;
		}
	}

	public class SphereCollider : Collider
	{
		public float radius { get; set; } = 0.5f;
		public Vector3 center { get; set; }
		internal override Vector3 LocalCenter { get { return center; } }
		internal override bool IsSphere { get { return true; } }
		internal override Vector2 Half
		{
			get
			{
				Vector3 s = transform.lossyScale;
				float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
				return new Vector2(r, r);
			}
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 size { get; set; } = Vector3.one;
		public Vector3 center { get; set; }
		internal override Vector3 LocalCenter { get { return center; } }
		internal override bool IsSphere { get { return false; } }
		internal override Vector2 Half
		{
			get { Vector3 s = transform.lossyScale; return new Vector2(Math.Abs(size.x * s.x) / 2f, Math.Abs(size.y * s.y) / 2f); }
		}
		internal override float BoxDepth() { return Math.Abs(size.z * transform.lossyScale.z); }
	}

	public class Rigidbody : Component
	{
		internal Vector3? _moveTo;
		public Vector3 velocity { get; set; }
		public bool isKinematic { get; set; }
		public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
		public void MovePosition(Vector3 position) { _moveTo = position; }
		public void WakeUp() { }
	}

	public static class Physics
	{
		static readonly List<Collider> _all = new List<Collider>();
		static HashSet<(Collider, Collider)> _touching = new HashSet<(Collider, Collider)>();

		internal static void Add(Collider c) { _all.Add(c); }
		internal static void Clear() { _all.Clear(); _touching.Clear(); }
		static List<Collider> Live(int mask)
		{
			_all.RemoveAll(c => c._destroyed);
			return _all.FindAll(c => c.Live && (mask & (1 << c.gameObject.layer)) != 0);
		}

		public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float distance, int layerMask)
		{
			var hits = new List<RaycastHit>();
			Vector2 o = origin, d = ((Vector2)direction).normalized;
			if (d.sqrMagnitude < 0.5f) return hits.ToArray();
			foreach (Collider c in Live(layerMask))
			{
				float t = c.Sweep(o, radius, d, distance);
				if (t < 0f) continue;
				Vector2 at = o + d * t, p = c.ClosestPoint2(at);
				hits.Add(new RaycastHit { collider = c, distance = t, point = new Vector3(p.x, p.y, origin.z), normal = (at - p).normalized });
			}
			hits.Sort((a, b) => a.distance.CompareTo(b.distance));
			return hits.ToArray();
		}
		public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float distance)
		{
			return SphereCastAll(origin, radius, direction, distance, -5);
		}
		public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
		{
			return Live(layerMask).FindAll(c => c.OverlapsCircle(position, radius)).ToArray();
		}
		public static Collider[] OverlapSphere(Vector3 position, float radius) { return OverlapSphere(position, radius, -5); }

		/// <summary>One physics step: bodies move, then trigger messages for pairs that began, stayed or ended touching.</summary>
		internal static void Step(float dt)
		{
			foreach (Collider c in _all.ToArray())
			{
				Rigidbody rb = c._destroyed ? null : c.gameObject.GetComponent(typeof(Rigidbody)) as Rigidbody;
				if (rb == null || rb._destroyed) continue;
				if (rb._moveTo.HasValue) { rb.transform.position = rb._moveTo.Value; rb._moveTo = null; }
				else if (!rb.isKinematic && rb.velocity != Vector3.zero && rb.gameObject.activeInHierarchy) rb.transform.position += rb.velocity * dt;
			}
			List<Collider> live = Live(-1);
			var now = new HashSet<(Collider, Collider)>();
			for (int i = 0; i < live.Count; i++)
				for (int j = i + 1; j < live.Count; j++)
				{
					Collider a = live[i], b = live[j];
					if (!a.isTrigger && !b.isTrigger) continue;
					Rigidbody ra = a.attachedRigidbody, rbb = b.attachedRigidbody;
					if ((ra == null && rbb == null) || (ra != null && ra == rbb) || a.gameObject == b.gameObject) continue;
					if (a.Overlaps(b)) now.Add((a, b));
				}
			var before = _touching;
			_touching = now;
			foreach (var p in now) Send(p, before.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter");
			foreach (var p in before)
				if (!now.Contains(p) && p.Item1.Live && p.Item2.Live) Send(p, "OnTriggerExit");
		}
		static void Send((Collider, Collider) p, string msg)
		{
			Deliver(p.Item1, p.Item2, msg);
			Deliver(p.Item2, p.Item1, msg);
		}
		static void Deliver(Collider to, Collider other, string msg)
		{
			if (to._destroyed || other._destroyed) return;
			Engine.SendMessage(to.gameObject, msg, other);
			Rigidbody rb = to.attachedRigidbody;
			if (rb != null && rb.gameObject != to.gameObject) Engine.SendMessage(rb.gameObject, msg, other);
		}
	}
}
