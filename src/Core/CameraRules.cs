using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core {
  // Validation and the look-at math for the camera parameter of captures.
  //
  // Pure: no Unity types, so the rules are testable without the engine.
  //
  //   camera.position  {x, y, z} — where the camera stands; every axis within +-MaxCoordinate
  //   camera.lookAt    {x, y, z} — what it faces; pitch and yaw are derived from it
  //   camera.rotation  {x, y}    — pitch (x, clamped to +-90) and yaw (y, folded into [0, 360)) in
  //                    degrees. Alternative to camera.lookAt (use one of the two).
  //   camera.focus     object guid string — frame that object; may be combined with rotation only.
  public readonly struct CameraVec {
    public readonly double X;
    public readonly double Y;
    public readonly double Z;

    public CameraVec(double x, double y, double z) {
      X = x;
      Y = y;
      Z = z;
    }
  }

  public sealed class CameraRequest {
    public CameraVec? Position;
    public CameraVec? LookAt;
    public double? Pitch;
    public double? Yaw;
    public string Focus;      // object guid, or null when not given

    public bool HasRotation { get { return Pitch.HasValue && Yaw.HasValue; } }
  }

  public static class CameraRules {
    // grossly-off coordinates are refused instead of aiming at nonsense
    public const double MaxCoordinate = 1000000.0;
    public const double MaxPitch = 90.0;

    public static CameraRequest Parse(JToken token) {
      // An absent, null or undefined camera means no camera request, and the method returns null.
      if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined) return null;
      JObject obj = token as JObject;
      if (obj == null) throw RpcException.InvalidParams("'camera' must be an object: {position, lookAt}, {position, rotation} or {focus}");

      foreach (JProperty p in obj.Properties()) {
        // Unknown keys are refused so that a misspelled field is not silently ignored.
        if (p.Name != "position" && p.Name != "lookAt" && p.Name != "rotation" && p.Name != "focus") {
          throw RpcException.InvalidParams("'camera." + p.Name + "' is not a camera field (allowed: position, lookAt, rotation, focus)");
        }
      }
      bool hasPosition = Present(obj, "position");
      bool hasLookAt = Present(obj, "lookAt");
      bool hasRotation = Present(obj, "rotation");
      bool hasFocus = Present(obj, "focus");

      var request = new CameraRequest();
      if (hasFocus) {
        if (hasPosition || hasLookAt) {
          throw RpcException.InvalidParams("'camera.focus' cannot be combined with 'position' or 'lookAt'; use focus alone or focus with 'rotation'");
        }
        JToken f = obj["focus"];
        // A whitespace-only guid is refused, and an accepted guid is trimmed.
        if (f.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)f)) {
          throw RpcException.InvalidParams("'camera.focus' must be an object guid string");
        }
        request.Focus = ((string)f).Trim();
      }
      // A focus request returns early. Without rotation, Pitch and Yaw stay null.
      if (request.Focus != null) {
        if (hasRotation) ParseRotation(obj["rotation"], request);
        return request;
      }
      if (!hasPosition) {
        throw RpcException.InvalidParams("'camera' needs 'position' (with 'lookAt' or 'rotation'), or 'focus'");
      }
      // Equality covers both cases: both given, or neither given.
      if (hasLookAt == hasRotation) {
        throw RpcException.InvalidParams(hasLookAt
          ? "'camera' takes either 'lookAt' or 'rotation' with 'position', not both"
          : "'camera.position' needs exactly one of 'lookAt' or 'rotation'");
      }
      request.Position = ParseVec(obj["position"], "camera.position");
      if (hasLookAt) {
        request.LookAt = ParseVec(obj["lookAt"], "camera.lookAt");
        CameraVec lookFrom = request.Position.Value, lookTo = request.LookAt.Value;
        // This checks only exact equality. Points that are merely very close pass here, and Aim
        // checks the resulting length.
        if (lookFrom.X == lookTo.X && lookFrom.Y == lookTo.Y && lookFrom.Z == lookTo.Z) {
          throw RpcException.InvalidParams("'camera.position' and 'camera.lookAt' are the same point; there is no direction to look in");
        }
      } else {
        ParseRotation(obj["rotation"], request);
      }
      return request;
    }

    static bool Present(JObject obj, string name) {
      JToken t = obj[name];
      return t != null && t.Type != JTokenType.Null && t.Type != JTokenType.Undefined;
    }

    static double Number(JToken t, string path) {
      if (t == null || (t.Type != JTokenType.Integer && t.Type != JTokenType.Float)) {
        throw RpcException.InvalidParams("'" + path + "' must be a number");
      }
      // Integer tokens are read as double as well.
      double v = (double)t;
      // A Float token can hold NaN or Infinity, so finiteness is checked separately.
      if (double.IsNaN(v) || double.IsInfinity(v)) {
        throw RpcException.InvalidParams("'" + path + "' must be a finite number");
      }
      return v;
    }

    static void RequireKeys(JObject o, string path, params string[] keys) {
      foreach (JProperty p in o.Properties()) {
        if (Array.IndexOf(keys, p.Name) < 0) {
          throw RpcException.InvalidParams("'" + path + "." + p.Name + "' is not allowed (expected " + string.Join(", ", keys) + ")");
        }
      }
    }

    static CameraVec ParseVec(JToken t, string path) {
      JObject o = t as JObject;
      if (o == null) throw RpcException.InvalidParams("'" + path + "' must be an object {x, y, z}");
      RequireKeys(o, path, "x", "y", "z");
      double x = Number(o["x"], path + ".x"), y = Number(o["y"], path + ".y"), z = Number(o["z"], path + ".z");
      // Each axis is bounded on its own: 1000000 passes, while 1000000.5 is refused.
      if (Math.Abs(x) > MaxCoordinate || Math.Abs(y) > MaxCoordinate || Math.Abs(z) > MaxCoordinate) {
        throw RpcException.InvalidParams("'" + path + "' must stay within +-" + MaxCoordinate.ToString("0", CultureInfo.InvariantCulture) + " on every axis");
      }
      return new CameraVec(x, y, z);
    }

    static void ParseRotation(JToken t, CameraRequest r) {
      JObject o = t as JObject;
      if (o == null) throw RpcException.InvalidParams("'camera.rotation' must be an object {x, y} (pitch and yaw in degrees)");
      RequireKeys(o, "camera.rotation", "x", "y");
      double pitchInput = Number(o["x"], "camera.rotation.x"), yawInput = Number(o["y"], "camera.rotation.y");
      // Angles larger than 100000 in magnitude are refused before clamping and folding.
      if (Math.Abs(pitchInput) > 100000 || Math.Abs(yawInput) > 100000) {
        throw RpcException.InvalidParams("'camera.rotation' angles are out of range");
      }
      // Pitch is clamped rather than refused: 120 becomes 90 and -135 becomes -90.
      r.Pitch = ClampPitch(pitchInput);
      // For example, -90 becomes 270 and 720 becomes 0.
      r.Yaw = NormalizeYaw(yawInput);
    }

    // Why an object cannot be framed, or null when it can. `underPrefabsRoot` is whether the object
    // belongs to a prefab; `prefabOpen` whether a prefab is open in the session.
    public static string FocusRefusal(bool activeInHierarchy, bool underPrefabsRoot, bool prefabOpen) {
      // An active object can always be framed, whatever the prefab state.
      if (activeInHierarchy) return null;
      if (underPrefabsRoot) {
        return prefabOpen
          ? "the object belongs to a prefab that is not the open one (or is switched off); close_prefab, then open_prefab that prefab, to look at it"
          : "the object belongs to a prefab, which is hidden while no prefab is open; open_prefab first, then focus on it";
      }
      return prefabOpen
        ? "the object belongs to the scene, which is hidden while a prefab is open; close_prefab first, then focus on it"
        : "the object is inactive (switched off), so there is nothing to frame; turn it on (set_object active) first";
    }

    public static double ClampPitch(double pitch) {
      return Math.Max(-MaxPitch, Math.Min(MaxPitch, pitch));
    }

    // Yaw is folded into [0, 360); adding 0 turns a negative zero into zero.
    public static double NormalizeYaw(double yaw) {
      double y = yaw % 360.0;
      if (y < 0) y += 360.0;
      // A tiny negative input such as -1e-14 rounds to exactly 360.0 after the addition, so it
      // folds to 0.
      if (y >= 360.0) y = 0.0;
      return y + 0.0;
    }

    public static void Aim(CameraVec from, CameraVec to, out double pitch, out double yaw) {
      double dx = to.X - from.X, dy = to.Y - from.Y, dz = to.Z - from.Z;
      double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
      if (length <= 0 || double.IsNaN(length) || double.IsInfinity(length)) {
        throw RpcException.InvalidParams("'camera.position' and 'camera.lookAt' are the same point; there is no direction to look in");
      }
      // Negating dy makes a target below the camera give a positive pitch. From (0,10,0) to
      // (0,0,10): dy = -10, length ≈ 14.14, asin(0.707) gives 45. The clamp keeps rounding from
      // pushing asin outside [-1, 1].
      double sine = Math.Max(-1.0, Math.Min(1.0, -dy / length));
      pitch = ClampPitch(Math.Asin(sine) * 180.0 / Math.PI);
      double horizontal = Math.Sqrt(dx * dx + dz * dz);
      // when the view is vertical (even by the smallest float margin) the horizontal direction is
      // numerically undefined; keep yaw 0 instead of letting atan2 amplify rounding noise
      yaw = horizontal < 1e-9 * length ? 0.0 : NormalizeYaw(Math.Atan2(dx, dz) * 180.0 / Math.PI);
    }

    // The pitch and yaw a position request stands for: aimed at lookAt, or the given rotation.
    public static void Resolve(CameraRequest r, out double pitch, out double yaw) {
      if (r.LookAt.HasValue) {
        // Expects a position request. A focus request without rotation has no Pitch, so reading
        // its Value would throw.
        Aim(r.Position.Value, r.LookAt.Value, out pitch, out yaw);
        return;
      }
      pitch = r.Pitch.Value;
      yaw = r.Yaw.Value;
    }
  }
}
