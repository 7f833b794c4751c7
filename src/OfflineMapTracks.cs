/*
 * Turns a list of heroes into draw markers: each marker gets the hero's planned route, thinned by
 * SimplifyRoute, and a color chosen by comparing the owner's team with the viewer's. Team maps
 * owners 1–10 and 21 to team 1, owners 11–20 and 22 to team 2, and anything else to 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace 同步器 {
    internal sealed class OfflineMapTracks {
        internal static int Team(int owner) {
            return owner >= 1 && owner <= 10 || owner == 21 ? 1
                : owner >= 11 && owner <= 20 || owner == 22 ? 2 : 0;
        }

        internal void Reset() { }

        /// <summary>
        /// Iterative Douglas–Peucker: the endpoints are always kept, and an interior point is kept
        /// only if it lies more than 20 units (squared distance over 400) from the segment between
        /// the current kept ends. Example: in (0,0),(50,10),(100,0) the middle point is 10 away, so
        /// only the ends remain; at (50,30) it is 30 away and stays.
        /// </summary>
        private static PointF[] SimplifyRoute(List<PointF> source) {
            if (source.Count <= 2) return source.ToArray();
            bool[] keep = new bool[source.Count];
            keep[0] = keep[source.Count - 1] = true;
            var stack = new Stack<Tuple<int, int>>();
            stack.Push(Tuple.Create(0, source.Count - 1));
            while (stack.Count > 0) {
                var range = stack.Pop();
                if (range.Item2 - range.Item1 < 2) continue;
                PointF a = source[range.Item1], b = source[range.Item2];
                double dx = b.X - a.X, dy = b.Y - a.Y, lengthSquared = dx * dx + dy * dy;
                double worst = 0; int worstIndex = -1;
                for (int i = range.Item1 + 1; i < range.Item2; i++) {
                    double px = source[i].X - a.X, py = source[i].Y - a.Y;
                    // The projection is clamped to the segment, and a zero-length segment measures
                    // the distance to its start point.
                    double t = lengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, (px * dx + py * dy) / lengthSquared));
                    double ex = px - t * dx, ey = py - t * dy, distanceSquared = ex * ex + ey * ey;
                    if (distanceSquared > worst) { worst = distanceSquared; worstIndex = i; }
                }
                if (worst > 400 && worstIndex >= 0) {
                    keep[worstIndex] = true;
                    stack.Push(Tuple.Create(range.Item1, worstIndex));
                    stack.Push(Tuple.Create(worstIndex, range.Item2));
                }
            }
            var result = new List<PointF>();
            for (int i = 0; i < source.Count; i++) if (keep[i]) result.Add(source[i]);
            return result.ToArray();
        }

        internal List<Marker> Update(List<HeroPosition.SceneHero> heroes, int localOwner) {
            var output = new List<Marker>();
            foreach (HeroPosition.SceneHero hero in heroes) {
                output.Add(new Marker {
                    Hero = hero, Trail = SimplifyRoute(hero.PlannedRoute),
                    TrackColor = AllegianceColor(hero.Owner, localOwner),
                });
            }
            return output;
        }

        internal sealed class Marker {
            internal HeroPosition.SceneHero Hero;
            internal PointF[] Trail;
            internal Color TrackColor;
        }

        internal static Color AllegianceColor(int owner, int localOwner) {
            int ownTeam = Team(owner), viewerTeam = Team(localOwner);
            // Returns silver when either team is 0, white when both are the same team, and red
            // otherwise.
            return ownTeam != 0 && viewerTeam != 0
                ? ownTeam == viewerTeam ? Color.White : Color.Red : Color.Silver;
        }
    }
}
