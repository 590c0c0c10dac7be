using UnityEngine;

namespace RavenScout
{
    /// <summary>
    /// The flying raven is the game's random flying bird rather than one built from scratch,
    /// so it comes with wings and flap animations already in it.
    ///
    /// The template is one of the game's own bird prefabs with its behaviour, colliders and
    /// physics taken out, so nothing AI-driven and nothing physical runs over the script's
    /// positioning.
    ///
    /// Takeoff: circling climb at the roost, then a climb away.
    /// Landing: direct glide down to the roost and gone on contact.
    /// </summary>
    internal class RavenFlight : MonoBehaviour
    {
        private enum Mode { TakeOff, Land }

        public const float LandingSeconds = 6f;
        public const float TakeOffSeconds = 12f;
        private const float MinTakeOffSeconds = 3f;       // even the shortest sortie goes up and away
        private const float CruiseSpeed = 5f;             // units/s at x1 food; scaled below
        private const float MaxCruiseSpeed = 30f;          // being whisked out of sight is silly
        private const float ClimbSpeed = 1.6f;            // vertical units/s
        private const float CircleSeconds = 3f;
        private const float FadeSeconds = 1.5f;
        private const float LandingDistance = 30f;
        private const float LandingHeight = 14f;

        // Prefer the crow; other builds may call it differently.
        private static readonly string[] s_candidatePrefabs = { "Crow", "Raven", "Seagal" };
        private static GameObject s_template;
        private static GameObject s_perchedTemplate;
        private static bool s_warned;

        private Mode _mode;
        private Vector3 _origin;
        private Vector3 _target;
        private Vector3 _heading;
        private float _duration;
        private float _age;
        private Vector3 _baseScale;

        public static GameObject Template
        {
            get { Prepare(); return s_template; }
        }

        public static GameObject PerchedTemplate
        {
            get { Prepare(); return s_perchedTemplate; }
        }

        public static void Prepare()
        {
            // Built once per session; later calls return straight away.
            if (s_template) return;

            GameObject source = null;
            foreach (string name in s_candidatePrefabs)
            {
                source = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
                if (source)
                {
                    Plugin.Log.LogInfo("Raven visual uses prefab '" + name + "'");
                    break;
                }
            }

            if (!source)
            {
                // The warning is logged once even though every spawn retries the lookup.
                if (!s_warned)
                {
                    s_warned = true;
                    Plugin.Log.LogWarning("No bird prefab found; ravens will be invisible.");
                }

                return;
            }

            var holder = new GameObject("RavenScout_Templates");
            // The holder is inactive, so copies under it never run Awake or Start until
            // instantiated elsewhere.
            holder.SetActive(false);               // inert, so nothing initialises
            Object.DontDestroyOnLoad(holder);

            s_template = BuildTemplate(source, holder.transform, false);
            s_perchedTemplate = BuildTemplate(source, holder.transform, true);
        }

        private static GameObject BuildTemplate(GameObject source, Transform holder, bool landed)
        {
            var template = Object.Instantiate(source, holder);
            template.name = landed ? "RavenScout_RavenPerched" : "RavenScout_Raven";

            // Birds with separate flying and landed models: show the one this copy needs.
            var bird = template.GetComponent<RandomFlyingBird>();
            // Only birds with both models toggle them; single-model birds use their one model for
            // both poses.
            if (bird && !bird.m_singleModel && bird.m_flyingModel && bird.m_landedModel)
            {
                bird.m_flyingModel.SetActive(!landed);
                bird.m_landedModel.SetActive(landed);
            }

            // Everything else in the prefab would fight or misfire over the copy.
            foreach (var behaviour in template.GetComponentsInChildren<MonoBehaviour>(true))
            {
                Object.DestroyImmediate(behaviour);
            }

            foreach (var collider in template.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(collider);
            }

            foreach (var body in template.GetComponentsInChildren<Rigidbody>(true))
            {
                Object.DestroyImmediate(body);
            }

            // BirdPose is added after the strip so it is the only behaviour left on the template.
            template.AddComponent<BirdPose>().Flying = !landed;
            return template;
        }

        private static RavenFlight Spawn(Vector3 position, Vector3 facing)
        {
            if (!s_template)
            {
                Prepare();
                if (!s_template) return null;
            }

            facing.y = 0f;
            if (facing.sqrMagnitude < 0.01f) facing = Vector3.forward;

            // Only the flying template is spawned here; the perched one is used elsewhere.
            var go = Object.Instantiate(s_template, position, Quaternion.LookRotation(facing.normalized));
            go.SetActive(true);

            var flight = go.AddComponent<RavenFlight>();
            // The scale is captured at spawn so the fade shrinks from the real size.
            flight._baseScale = go.transform.localScale;
            return flight;
        }

        /// <summary>Takeoff: a circling climb at the roost, then away. Returns its length.</summary>
        public static float Launch(Vector3 from, Vector3 to, float flightSeconds,
                                   float speedMultiplier)
        {
            // Takeoff lasts 80% of the trip, held between 3 and 12 s; a 10 s trip gives 8 s, a 60
            // s trip gives 12 s.
            float seconds = Mathf.Clamp(flightSeconds * 0.8f, MinTakeOffSeconds, TakeOffSeconds);

            var toward = to - from;
            toward.y = 0f;
            // With no horizontal direction to the target the bird heads along world forward, so
            // LookRotation never gets a zero vector.
            toward = toward.sqrMagnitude < 0.01f ? Vector3.forward : toward.normalized;

            var flight = Spawn(from, toward);
            if (!flight) return 0f;

            flight._mode = Mode.TakeOff;
            flight._origin = from;
            flight._heading = toward;
            flight._duration = seconds;
            // The circle takes at most 30% of the takeoff, so a 3 s takeoff circles for 0.9 s and
            // still has time to climb away.
            flight._circleSeconds = Mathf.Min(CircleSeconds, seconds * 0.3f);
            // Food multipliers below 1 never slow the bird below base cruise; x8 would be 40
            // units/s and is held at 30.
            flight._cruiseSpeed = Mathf.Min(MaxCruiseSpeed, CruiseSpeed * Mathf.Max(1f, speedMultiplier));
            return seconds;
        }

        /// <summary>Landing: a direct glide back to the roost - gone on contact.</summary>
        public static void Land(Vector3 roost, Vector3 fromPos, float seconds)
        {
            var away = fromPos - roost;
            away.y = 0f;

            // A zero position or one right above the roost gives no approach side, so a random one
            // is picked.
            if (fromPos == Vector3.zero || away.sqrMagnitude < 0.01f)
            {
                away = Random.insideUnitSphere;
                away.y = 0f;
            }

            // A random pick can itself land near zero once flattened; then the bird comes in from
            // behind.
            away = away.sqrMagnitude < 0.01f ? Vector3.back : away.normalized;
            // Landing starts 30 units out and 14 up, whatever the trip's real distance.
            Vector3 from = roost + away * LandingDistance + Vector3.up * LandingHeight;

            var flight = Spawn(from, -away);
            if (!flight) return;

            flight._mode = Mode.Land;
            flight._origin = from;
            flight._target = roost;
            flight._heading = -away;
            // Duration is at least 1 s so the landing ease never divides by a tiny or zero value.
            flight._duration = Mathf.Max(1f, seconds);
        }

        private float _circleSeconds = CircleSeconds;
        private float _cruiseSpeed = CruiseSpeed;

        private void Update()
        {
            _age += Time.deltaTime;

            if (_mode == Mode.TakeOff) UpdateTakeOff();
            else UpdateLanding();
        }

        private void UpdateTakeOff()
        {
            Vector3 position;
            Vector3 lookDir;

            if (_age < _circleSeconds)
            {
                float k = _age / _circleSeconds;
                float angle = k * Mathf.PI * 2f;
                float radius = Mathf.Lerp(0.5f, 3f, k);

                var offset = Quaternion.LookRotation(_heading) *
                             new Vector3(Mathf.Sin(angle), 0f, -Mathf.Cos(angle)) * radius;

                // Climb during the circle uses ClimbSpeed times FadeSeconds, 2.4 units/s, faster
                // than the later climb.
                position = _origin + offset + Vector3.up * (_age * ClimbSpeed * FadeSeconds);

                // Along the circle, synced to the spin.
                lookDir = Quaternion.LookRotation(_heading) * new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            }
            else
            {
                float t = _age - _circleSeconds;
                // This start point is where the circle ends: at angle 2π the offset is (0,0,-3)
                // rotated by heading, and the height matches the climb reached there.
                position = _origin + Quaternion.LookRotation(_heading) * new Vector3(0f, 0f, -3f)
                         + Vector3.up * (_circleSeconds * ClimbSpeed * FadeSeconds)
                         + _heading * (t * _cruiseSpeed)
                         + Vector3.up * (t * ClimbSpeed);
                lookDir = _heading;
            }

            transform.position = position;
            // Rotation is eased toward the look direction at rate 6 per second, so a change of
            // direction at the circle's end turns smoothly.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(lookDir),
                                                  Time.deltaTime * 6f);
            FadeAndExpire(_duration);
        }

        private void UpdateLanding()
        {
            // Decelerating arrival - gone on reaching the roost.
            float t = Mathf.Clamp01(_age / _duration);
            // Ease-out: at t = 0.5 the bird has covered 75% of the way.
            float eased = 1f - (1f - t) * (1f - t);

            var position = Vector3.Lerp(_origin, _target, eased);
            // The rise is zero at both ends, so the glide still starts and ends on the given
            // points.
            position.y += Mathf.Sin(t * Mathf.PI) * 2f;             // a slight rise along the way

            transform.position = position;
            transform.rotation = Quaternion.LookRotation(_heading);

            if (_age >= _duration) Destroy(gameObject);
        }

        /// <summary>Shrink and vanish gently rather than popping out of existence.</summary>
        private void FadeAndExpire(float lifetime)
        {
            float remaining = lifetime - _age;
            if (remaining <= 0f)
            {
                Destroy(gameObject);
                return;
            }

            // In the last 1.5 s the scale shrinks linearly; with 0.75 s left it is half size.
            if (remaining < FadeSeconds)
            {
                float k = remaining / FadeSeconds;
                transform.localScale = _baseScale * k;
            }
        }
    }

    /// <summary>
    /// Holds a borrowed bird body in its pose: flapping when flying, idle when landed.
    /// </summary>
    internal class BirdPose : MonoBehaviour
    {
        private static readonly int s_flyingHash = Animator.StringToHash("flying");
        private static readonly int s_flappingHash = Animator.StringToHash("flapping");
        public bool Flying;

        private Animator _animator;
        private bool _hasFlying;
        private bool _hasFlapping;

        private void Start()
        {
            _animator = GetComponentInChildren<Animator>();
            if (!_animator) return;

            // Only parameters the animator really has are set, since the prefab may lack either
            // one.
            foreach (var p in _animator.parameters)
            {
                _hasFlying |= p.nameHash == s_flyingHash;
                _hasFlapping |= p.nameHash == s_flappingHash;
            }

            Apply();
        }

        // Keep holding the pose every frame.
        private void Update() => Apply();

        private void Apply()
        {
            // Setting parameters on an inactive animator is skipped; the Update that follows
            // applies them once active.
            if (!_animator || !_animator.isActiveAndEnabled) return;
            if (_hasFlying) _animator.SetBool(s_flyingHash, Flying);
            if (_hasFlapping) _animator.SetBool(s_flappingHash, Flying);
        }
    }
}
