/*
 * Draws the train's shield as one quad whose shader forms a dome, sized each frame from the
 * train's cars, and offers the same shape for hit tests. TryGetEnvelope is the shared gate. It
 * needs this component enabled, a train, settings with a material, and at least one active,
 * undestroyed car with an enabled, powered ShieldGenerator. Otherwise Refresh hides the surface
 * and IntersectSegment reports no hit. Refresh runs in LateUpdate in edit mode too, with zero
 * delta, creating the hidden quad on first need and pushing size, hit and style values through a
 * property block. OnDisable destroys the quad, and the next Refresh recreates it.
 */
namespace FutureTrain {
using System;
using System.Linq;
using UnityEngine;

/// Visual half of the 2.5D shield: a billboard plus per car activation
/// that follows the train and the shield component's own lifecycle. No
/// colliders; hit tests run against the same envelope the surface draws.
[ExecuteAlways, DefaultExecutionOrder(110)]
public sealed class TrainShieldVisual : MonoBehaviour {
    public TrainLayout Train;
    public ShieldVisualSettings Settings;
    GameObject visual;
    Mesh mesh;
    MeshRenderer surface;
    MaterialPropertyBlock properties;
    /// <summary>
    /// visibility fades toward a target each frame; clock drives the shader's pulse.
    /// </summary>
    float visibility = 1f, clock;

    /// The shield surface this frame: the union of every active car's domed
    /// silhouette (foot edge to weapon tip) plus configurable padding. The
    /// renderer and the mechanical boundary share this one envelope.
    public Bounds Envelope { get; private set; }
    public bool Visible => surface && surface.enabled;

    void LateUpdate() => Refresh(Application.isPlaying ? Time.deltaTime : 0f);

    void Create() {
        visual = new GameObject("Shield surface (visual only)");
        // Parented to the train, but hidden and never serialized (no
        // saved-prefab leak).
        visual.hideFlags = HideFlags.HideAndDontSave;
        visual.transform.SetParent(transform, false);
        mesh = new Mesh { name = "Shield quad", hideFlags = HideFlags.HideAndDontSave };
        // A unit quad centred on the origin; Refresh scales it to the needed size.
        mesh.vertices = new[] {
            new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0),
            new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
        mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        mesh.RecalculateBounds();
        visual.AddComponent<MeshFilter>().sharedMesh = mesh;
        surface = visual.AddComponent<MeshRenderer>();
        surface.sortingOrder = 60;
        properties = new MaterialPropertyBlock();
    }

    /// <summary>
    /// Vertical centre of the active cars' Body sprites together; without any it falls back to the
    /// train bounds, then to this object's own y.
    /// </summary>
    public float MidlineY {
        get {
            var has = false;
            Bounds bounds = default;
            if (Train)
                foreach (var car in Train.Cars)
                    if (car && car.gameObject.activeInHierarchy) {
                        var body = car.transform.Find("Body");
                        var bodySprite = body ? body.GetComponent<SpriteRenderer>() : null;
                        if (bodySprite && bodySprite.sprite) {
                            if (!has) { bounds = bodySprite.bounds; has = true; }
                            else bounds.Encapsulate(bodySprite.bounds);
                        }
                    }
            return has ? bounds.center.y : Train ? TrainSplitView.BoundsOf(Train).center.y
                : transform.position.y;
        }
    }

    /// <summary>
    /// Uses the Body sprite bounds, or a fixed box in the car's local space when there is no
    /// sprite; an installed weapon adds two higher points that stretch the box upward.
    /// </summary>
    public static Bounds CarVisualEnvelope(TrainCar car) {
        var body = car.transform.Find("Body");
        var bodySprite = body ? body.GetComponent<SpriteRenderer>() : null;
        var bounds = bodySprite && bodySprite.sprite ? bodySprite.bounds
            : new Bounds(car.transform.TransformPoint(new Vector3(0f, 1.1f, 0f)),
                new Vector3(4f, 2.2f, 0f));
        var mount = car.GetComponent<WeaponMount>();
        if (mount && mount.InstalledWeapon) {
            bounds.Encapsulate(car.transform.TransformPoint(new Vector3(-2f, 3.1f, 0f)));
            bounds.Encapsulate(car.transform.TransformPoint(new Vector3(2f, 3.1f, 0f)));
        }
        return bounds;
    }

    public bool TryGetEnvelope(out Bounds envelope) {
        envelope = default;
        if (!isActiveAndEnabled || !Train || !Settings || !Settings.Material) return false;
        var active = false;
        foreach (var car in Train.Cars)
            if (car && car.gameObject.activeInHierarchy && !car.IsDestroyed) {
                var generator = car.GetComponent<ShieldGenerator>();
                if (generator && generator.isActiveAndEnabled && generator.Powered) {
                    active = true; break;
                }
            }
        // One powered generator enables the shield for the whole train.
        if (!active) return false;
        var chassis = TrainSplitView.BoundsOf(Train);
        var midline = MidlineY;
        var roof = Mathf.Max(.05f, Settings.RoofClearance);
        var protectedTop = chassis.max.y - midline + roof;
        var cap = chassis.min.y
            + chassis.size.y * Mathf.Max(1f, Settings.HeightMultiplier)
            + Mathf.Max(0f, Settings.HeightPadding);
        // Example: chassis y from 0 to 2, midline 1, roof .5, height multiplier 1.5, no padding.
        // protectedTop is 1.5, times 1.2 is 1.8, and cap - midline is 2, so the height is 2.
        var height = Mathf.Max(protectedTop * 1.2f, cap - midline);
        var width = chassis.extents.x + Mathf.Max(.05f, Settings.SideClearance);
        // Widen the dome until it covers each car's silhouette at its height.
        foreach (var car in Train.Cars)
            if (car && car.gameObject.activeInHierarchy) {
                var bounds = CarVisualEnvelope(car);
                var level = Mathf.Clamp01((bounds.max.y - midline + roof) / height);
                var halfWidth = Mathf.Max(Mathf.Abs(bounds.min.x - chassis.center.x),
                                      Mathf.Abs(bounds.max.x - chassis.center.x)) + Mathf.Max(.05f, Settings.SideClearance);
                // The dome follows x^4 + y^2 = 1, as in IntersectSegment, so its half-width at
                // relative height level is width·(1−level²)^¼. At level .6 that factor is about
                // .894, so a car half-width of 3 needs width ≈ 3.35. The .01 floor avoids dividing
                // by zero near the top.
                width = Mathf.Max(width, halfWidth / Mathf.Pow(Mathf.Max(.01f, 1f - level * level), .25f));
            }
        // Optional flat rectangular skirt below the otherwise domed surface.
        var ext = Mathf.Max(0f, Settings.BottomExtension);
        // Spans midline - ext up to midline + height, centred in x on the chassis.
        envelope = new Bounds(new Vector3(chassis.center.x, midline + (height - ext) * .5f, 0f),
            new Vector3(width * 2f, height + ext, 0f));
        return true;
    }

    public bool IntersectSegment(Vector3 from, Vector3 to, out Vector3 point) {
        point = default;
        if (!TryGetEnvelope(out var bounds)) return false;
        var ext = Mathf.Max(0f, Settings.BottomExtension);
        // The baseline is the dome's foot; points below it score y = 0, so the skirt is a
        // rectangle down to bounds.min.y.
        var baseline = bounds.min.y + ext;
        var height = bounds.max.y - baseline;
        Func<Vector3, bool> inside = p => {
            var bx = (p.x - bounds.center.x) / bounds.extents.x;
            var y = Mathf.Max(0f, p.y - baseline) / height;
            return p.y >= bounds.min.y && bx * bx * bx * bx + y * y <= 1f;
        };
        // A start point already inside is its own hit.
        if (inside(from)) { point = from; return true; }
        var lo = 0f;
        const int steps = 64;
        // Walks the segment in 64 samples; the first inside sample and the previous outside one
        // are bisected 18 times to refine the crossing.
        for (var i = 1; i <= steps; i++) {
            var hi = i / (float)steps;
            if (!inside(Vector3.Lerp(from, to, hi))) { lo = hi; continue; }
            var outsideAt = lo; var insideAt = hi;
            for (var j = 0; j < 18; j++) {
                var mid = (outsideAt + insideAt) * .5f;
                if (inside(Vector3.Lerp(from, to, mid))) insideAt = mid; else outsideAt = mid;
            }
            point = Vector3.Lerp(from, to, insideAt);
            return true;
        }
        return false;
    }

    public void Refresh(float dt) {
        if (!TryGetEnvelope(out var envelope)) {
            if (surface) surface.enabled = false;
            return;
        }
        if (!surface) Create();
        surface.enabled = true;
        surface.sharedMaterial = Settings.Material;
        visual.layer = Train.gameObject.layer;
        var shield = Train.GetComponent<TrainShield>();
        // Edit mode or no TrainShield shows full strength. An active shield scales from .5 to 1 by
        // health, so 50 of 100 gives .75, and an inactive one fades to 0.
        var target = !Application.isPlaying || !shield ? 1f
            : shield.Active
                ? Mathf.Lerp(.5f, 1f, shield.Health / Mathf.Max(1f, shield.MaxHealth))
                : 0f;
        // Moves at 4 units per second, so a full fade takes a quarter second.
        visibility = Mathf.MoveTowards(visibility, target, Mathf.Max(0f, dt) * 4f);
        properties.SetFloat("_Visibility", visibility);
        var hit = shield ? shield.LastHitPosition : Vector3.zero;
        // The hit is sent relative to the envelope's centre x and bottom, with x mirrored when the
        // train is flipped.
        properties.SetVector("_HitPoint", new Vector4((hit.x - envelope.center.x) * Mathf.Sign(transform.lossyScale.x),
            hit.y - envelope.min.y, 0f, 0f));
        properties.SetFloat("_HitAge", shield ? shield.LastHitAge : 100f);
        Envelope = envelope;
        var envelopeSize = new Vector2(envelope.size.x, envelope.size.y);
        var feather = Mathf.Max(.01f, Settings.GlowWidth) * 3f;
        // The quad is enlarged by the feather on every side so the glow is not cut off; _Size
        // carries both quad and envelope sizes.
        var quadSize = envelopeSize + Vector2.one * (feather * 2f);
        visual.transform.position = new Vector3(envelope.center.x, envelope.center.y, -.1f);
        var lossy = transform.lossyScale;
        // Divides out the parent's lossy scale so the world size equals quadSize; the .001 floor
        // avoids dividing by zero.
        visual.transform.localScale = new Vector3(
            quadSize.x / Mathf.Max(.001f, Mathf.Abs(lossy.x)),
            quadSize.y / Mathf.Max(.001f, Mathf.Abs(lossy.y)), 1f);
        // The clock wraps into 0 to 1000.
        clock = Mathf.Repeat(clock + Mathf.Max(0f, dt) * Settings.PulseSpeed, 1000f);
        properties.SetVector("_Size", new Vector4(quadSize.x, quadSize.y,
            envelopeSize.x, envelopeSize.y));
        properties.SetFloat("_Rim", Settings.RimWidth);
        properties.SetFloat("_Glow", Settings.GlowWidth);
        properties.SetFloat("_Fill", Settings.FillOpacity);
        properties.SetFloat("_BottomFade", Settings.BottomFade);
        properties.SetFloat("_BottomExtension", Mathf.Max(0f, Settings.BottomExtension));
        properties.SetFloat("_HexOpacity", Settings.HexOpacity);
        properties.SetFloat("_HexSize", Settings.HexSize);
        properties.SetFloat("_Clock", clock);
        properties.SetColor("_Color", Settings.Color);
        surface.SetPropertyBlock(properties);
    }

    void OnDisable() {
        if (visual) {
            // Destroy is for play mode; edit mode needs DestroyImmediate.
            if (Application.isPlaying) Destroy(visual); else DestroyImmediate(visual);
        }
        if (mesh) {
            if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh);
        }
        // Clearing the references makes the next Refresh call Create again.
        surface = null; visual = null; mesh = null;
    }
}
}
