/*
 * Moves a player's following tamed animals and attached cart along through a portal, in three
 * steps that share static state. Begin gathers the cart and followers and can refuse the trip when
 * the cart holds forbidden items. Move runs after TeleportTo and places them ahead at the exit. It
 * also keeps their network ids and clears the shared state. A coroutine then waits for the player
 * to arrive, steps the player forward, puts the cart behind them and reattaches it, and rings the
 * animals around. Begin must run before TeleportTo; otherwise Move finds no journey and does
 * nothing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ExtendedPortalSystem
{
    // Tamed animals following the player and an attached cart travel through the portal with them.
    internal static class PortalCompanions
    {
        /// <summary>
        /// Farthest forward step for the player when a cart comes along; tried as 4, 3.5, 3 … down
        /// to 1 m.
        /// </summary>
        private const float CartPlayerShift = 4f;
        /// <summary>
        /// Gap kept between the player and the cart behind them; tried as 3, 2.5, 2 and 1.5 m.
        /// </summary>
        private const float CartSpacing = 3f;
        /// <summary>
        /// Capsule radii TryStand uses to check for room at a spot for the player, an animal and
        /// the cart.
        /// </summary>
        private const float PlayerRadius = 0.45f;
        private const float AnimalRadius = 0.6f;
        private const float CartRadius = 1f;

        /// <summary>
        /// Three rings of 12 angles each give up to 36 candidate spots per animal.
        /// </summary>
        private static readonly float[] AnimalRings = { 2.5f, 3.5f, 4.5f };
        /// <summary>
        /// Layer names combined into the one mask used by every ground, room and line-of-sight
        /// check.
        /// </summary>
        private static readonly string[] SolidLayers = { "Default", "static_solid", "terrain", "piece", "Default_small" };
        /// <summary>
        /// Filled by Begin, read by Move, emptied by End.
        /// </summary>
        private static readonly List<Character> Animals = new List<Character>();

        /// <summary>
        /// Looked up by reflection; when a method is not found the field is null and Detach or the
        /// coroutine uses its fallback.
        /// </summary>
        private static readonly MethodInfo CartDetach = AccessTools.Method(typeof(Vagon), "Detach");
        private static readonly MethodInfo CartAttach = AccessTools.Method(typeof(Vagon), "AttachTo", new[] { typeof(GameObject) });

        private static Vagon _cart;
        /// <summary>
        /// True only when Begin found at least one animal or a cart, so Move knows it has work.
        /// </summary>
        private static bool _journey;

        // Collects the companions before a teleport; false when the cart carries items the portal refuses.
        internal static bool Begin(PortalDefinition portal, Player player)
        {
            // Clears anything left from an earlier Begin that never reached Move.
            End();
            if (player == null)
            {
                // Nothing is collected, so Move will find no journey and return at once.
                return true;
            }

            if (portal.Cfg.TeleportCarts.Value)
            {
                _cart = FindAttachedCart(player);
                if (_cart != null)
                {
                    Container container = _cart.GetComponentInChildren<Container>();
                    // Only the first Container found under the cart is checked against the
                    // portal's item rules.
                    if (container != null && !PortalRules.ItemsAllowed(portal, container.GetInventory(), out string blocked))
                    {
                        Log.Debug("[" + portal.Section + "] teleport attempt: the cart carries '" + blocked + "', which this portal does not allow");
                        player.Message(MessageHud.MessageType.Center, "$EPS_teleport_blocked", 0, null, false);
                        // The cart is dropped and no animals have been collected yet, so the
                        // refused trip leaves the shared state empty.
                        _cart = null;
                        return false;
                    }
                }
            }

            if (portal.Cfg.TeleportTamedAnimals.Value)
            {
                CollectFollowers(player);
            }

            _journey = Animals.Count > 0 || _cart != null;
            if (portal.Cfg.TeleportTamedAnimals.Value || portal.Cfg.TeleportCarts.Value)
            {
                Log.Debug(string.Format("[{0}] companions: {1} following tamed animal(s) found, cart: {2}",
                    portal.Section, Animals.Count, _cart != null ? "yes" : "no"));
            }
            return true;
        }

        internal static void End()
        {
            Animals.Clear();
            _cart = null;
            _journey = false;
        }

        private static void CollectFollowers(Player player)
        {
            // Distances are compared squared, without a square root; a 20 m radius becomes 400.
            float radius = GeneralSettings.CompanionSearchRadius.Value;
            float radiusSquared = radius * radius;
            int nearby = 0;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsPlayer() || !character.IsTamed())
                {
                    continue;
                }
                // Characters without a valid network view are skipped, since Place could not move
                // them.
                if ((character.transform.position - player.transform.position).sqrMagnitude > radiusSquared
                    || character.m_nview == null || !character.m_nview.IsValid())
                {
                    continue;
                }
                // Counts tamed animals in range only for the log line; only followers are added.
                nearby++;
                if (IsFollowing(character, player))
                {
                    Animals.Add(character);
                }
            }
            Log.Debug(string.Format("Tamed animals within {0} m: {1}, of them following you: {2}.", radius, nearby, Animals.Count));
        }

        private static bool IsFollowing(Character character, Player player)
        {
            MonsterAI ai = character.GetComponent<MonsterAI>();
            // First asks the AI for its follow target; failing that, the stored follow name must
            // match the player's name, and an empty name never matches.
            if (ai != null && ai.GetFollowTarget() == player.gameObject)
            {
                return true;
            }
            string follow = character.m_nview.GetZDO().GetString("follow", "");
            return follow.Length > 0 && follow == player.GetPlayerName();
        }

        private static Vagon FindAttachedCart(Player player)
        {
            // Scans every cart in the scene; a cart counts as attached when any of its joints is
            // connected to the player's body.
            foreach (Vagon cart in Object.FindObjectsByType<Vagon>(FindObjectsSortMode.None))
            {
                foreach (Joint joint in cart.GetComponents<Joint>())
                {
                    if (joint.connectedBody != null && joint.connectedBody.gameObject == player.gameObject)
                    {
                        return cart;
                    }
                }
            }
            return null;
        }

        // Sends the companions ahead to the exit, then settles them once the player has arrived.
        internal static void Move(Player player, Vector3 exit, Quaternion rotation)
        {
            // The postfix fires on every TeleportTo, so teleports without a Begin that found
            // companions end here.
            if (!_journey)
            {
                return;
            }
            // If the game did not actually start teleporting, the state is dropped so a later
            // teleport does not carry these companions.
            if (!player.IsTeleporting())
            {
                Log.Warn("The game did not start a teleport; the companions stay where they are.");
                End();
                return;
            }

            // Flattened facing of the exit; Flat falls back to world forward when the rotation
            // points straight up or down.
            Vector3 forward = Flat(rotation * Vector3.forward);
            ZDOID cartId = ZDOID.None;
            if (_cart != null)
            {
                Detach(_cart);
                // The cart goes 2 m ahead of the exit point.
                cartId = Place(_cart.gameObject, exit + forward * 2f);
            }

            List<ZDOID> animalIds = new List<ZDOID>();
            for (int i = 0; i < Animals.Count; i++)
            {
                if (Animals[i] == null)
                {
                    continue;
                }
                // Animals are spread evenly on a 2.5 m circle around that point; with four animals
                // the angles are 0, 90, 180 and 270 degrees.
                float angle = i * (360f / Animals.Count) * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 2.5f;
                ZDOID id = Place(Animals[i].gameObject, exit + forward * 2f + offset);
                if (id != ZDOID.None)
                {
                    animalIds.Add(id);
                }
            }

            Log.Debug(string.Format("Sent {0} tamed animal(s){1} ahead through the portal.", animalIds.Count, cartId != ZDOID.None ? " and a cart" : ""));
            // Only network ids go to the coroutine, which looks the objects up again after
            // arrival; End then resets the shared state for the next trip.
            ExtendedPortalSystemPlugin.Instance.StartCoroutine(SettleAfterArrival(player, exit, forward, animalIds, cartId));
            End();
        }

        /// <summary>
        /// Claims ownership, then writes the new position to the transform, the rigidbody with
        /// velocities zeroed, and the network object. It returns None when the object has no valid
        /// network view.
        /// </summary>
        private static ZDOID Place(GameObject target, Vector3 position)
        {
            ZNetView view = target.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return ZDOID.None;
            }
            view.ClaimOwnership();
            target.transform.position = position;
            Rigidbody body = target.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = position;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            view.GetZDO().SetPosition(position);
            return view.GetZDO().m_uid;
        }

        private static void Detach(Vagon cart)
        {
            // Uses the cart's own Detach when found; otherwise destroys the cart's joints
            // directly.
            if (CartDetach != null)
            {
                CartDetach.Invoke(cart, null);
                return;
            }
            foreach (Joint joint in cart.GetComponents<Joint>().ToList())
            {
                Object.Destroy(joint);
            }
        }

        private static IEnumerator SettleAfterArrival(Player player, Vector3 exit, Vector3 forward, List<ZDOID> animalIds, ZDOID cartId)
        {
            // Waits while the player is teleporting, at most 30 s, then one more second before
            // placing anything.
            float waited = 0f;
            while (player != null && player.IsTeleporting() && waited < 30f)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            yield return new WaitForSeconds(1f);
            if (player == null)
            {
                yield break;
            }

            // With a cart the player steps forward, so the cart fits behind them.
            Vector3 playerSpot = exit;
            if (cartId != ZDOID.None)
            {
                // The first forward shift with room to stand wins; if none does, the player stays
                // at the exit and is not moved.
                for (float shift = CartPlayerShift; shift >= 1f; shift -= 0.5f)
                {
                    if (TryStand(exit, exit + forward * shift, PlayerRadius, out Vector3 spot))
                    {
                        playerSpot = spot;
                        break;
                    }
                }
                if (playerSpot != exit)
                {
                    MovePlayer(player, playerSpot);
                }
            }

            if (cartId != ZDOID.None)
            {
                GameObject cartObject = null;
                // Polls every 0.25 s for up to 6 s, about 24 tries, until the cart's object exists
                // again at the destination.
                for (float t = 0f; t < 6f && cartObject == null; t += 0.25f)
                {
                    if (ZNetScene.instance != null)
                    {
                        cartObject = ZNetScene.instance.FindInstance(cartId);
                    }
                    if (cartObject == null)
                    {
                        yield return new WaitForSeconds(0.25f);
                    }
                }

                Vagon cart = cartObject != null ? cartObject.GetComponent<Vagon>() : null;
                if (cart != null)
                {
                    Vector3 cartSpot = exit;
                    // Looks for room behind the player; if no spacing fits, the cart goes to the
                    // exit point.
                    for (float spacing = CartSpacing; spacing >= 1.5f; spacing -= 0.5f)
                    {
                        if (TryStand(exit, playerSpot - forward * spacing, CartRadius, out Vector3 spot))
                        {
                            cartSpot = spot;
                            break;
                        }
                    }
                    // Raised 0.3 m above the found ground and turned to face the exit's forward
                    // direction.
                    Place(cartObject, cartSpot + Vector3.up * 0.3f);
                    cartObject.transform.rotation = Quaternion.LookRotation(forward);
                    // Reattaches through the reflected method when available, otherwise by
                    // interacting with the cart as the player.
                    if (CartAttach != null)
                    {
                        CartAttach.Invoke(cart, new object[] { player.gameObject });
                    }
                    else
                    {
                        cart.Interact(player, false, false);
                    }
                }
            }

            for (int i = 0; i < animalIds.Count; i++)
            {
                // Each animal is looked up again and skipped if it has not loaded; spots are
                // chosen around where the player ended up.
                GameObject animal = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(animalIds[i]) : null;
                if (animal == null)
                {
                    continue;
                }
                Place(animal, FindAnimalSpot(exit, playerSpot, i, animalIds.Count));
            }
        }

        // Tries rings around the player, starting at each animal's own angle.
        private static Vector3 FindAnimalSpot(Vector3 exit, Vector3 around, int index, int count)
        {
            // Each animal starts at its own angle, then steps 30 degrees, ring by ring; for index
            // 1 of 3 the first tries are 120, 150, 180 degrees at 2.5 m. If all 36 fail, the exit
            // is used.
            float start = index * (360f / count);
            foreach (float ring in AnimalRings)
            {
                for (int step = 0; step < 12; step++)
                {
                    float angle = (start + step * 30f) * Mathf.Deg2Rad;
                    Vector3 place = around + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring;
                    if (TryStand(exit, place, AnimalRadius, out Vector3 ground))
                    {
                        return ground + Vector3.up * 0.2f;
                    }
                }
            }
            return exit + Vector3.up * 0.2f;
        }

        // A spot counts when it has ground near the exit's height, room to stand and a clear line to the exit.
        private static bool TryStand(Vector3 exit, Vector3 place, float radius, out Vector3 ground)
        {
            int mask = LayerMask.GetMask(SolidLayers);
            ground = place;
            // The ray starts 2.5 m above the spot and reaches 6 m down, so ground between 2.5 m
            // above and 3.5 m below is found.
            if (!Physics.Raycast(place + Vector3.up * 2.5f, Vector3.down, out RaycastHit hit, 6f, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            ground = hit.point;
            // Ground more than 1.5 m above or below the exit is rejected.
            if (Mathf.Abs(ground.y - exit.y) > 1.5f)
            {
                return false;
            }
            Vector3 bottom = ground + Vector3.up * 0.1f;
            // With radius 0.45 the capsule spans from 0.2 m to 2.15 m above the ground, so low
            // bumps do not count but a wall or ceiling does.
            if (Physics.CheckCapsule(bottom + Vector3.up * (radius + 0.1f), bottom + Vector3.up * 1.6f, radius, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // A blocked line from 1 m above the exit to 1 m above the spot rejects spots behind
            // walls.
            return !Physics.Linecast(exit + Vector3.up, ground + Vector3.up, mask, QueryTriggerInteraction.Ignore);
        }

        private static void MovePlayer(Player player, Vector3 position)
        {
            player.transform.position = position;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = position;
                body.linearVelocity = Vector3.zero;
            }
        }

        private static Vector3 Flat(Vector3 direction)
        {
            direction.y = 0f;
            // A direction with almost no horizontal part falls back to world forward.
            if (!(direction.sqrMagnitude > 0.0001f))
            {
                return Vector3.forward;
            }
            return direction.normalized;
        }
    }
}
