// Stand-in for the game's RoR2.Projectile.ProjectileCatalog: holds what SetProjectilePrefabs gives it, no game content.
using System;
using UnityEngine;

namespace RoR2.Projectile
{
    public static class ProjectileCatalog
    {
        private static GameObject[] projectilePrefabs = Array.Empty<GameObject>();

        public static int projectilePrefabCount => projectilePrefabs.Length;

        public static void SetProjectilePrefabs(GameObject[] newProjectilePrefabs)
        {
            // Keeps the caller's own array, in the order given, as the index order; the game's
            // catalog copies it and sorts by name first.
            projectilePrefabs = newProjectilePrefabs;
            for (int i = 0; i < projectilePrefabs.Length; i++) projectilePrefabs[i].GetComponent<ProjectileController>().catalogIndex = i;
        }

        public static GameObject GetProjectilePrefab(int projectileIndex) => projectileIndex >= 0 && projectileIndex < projectilePrefabs.Length ? projectilePrefabs[projectileIndex] : null;

        public static int GetProjectileIndex(GameObject projectileObject)
        {
            ProjectileController controller = projectileObject ? projectileObject.GetComponent<ProjectileController>() : null;
            return controller ? controller.catalogIndex : -1;
        }
    }
}
