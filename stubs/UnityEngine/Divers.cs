// Stand-in de types divers de Unity : Animator, ParticleSystem, Terrain, CanvasGroup et l'attribut
// Header (UnityEngine) ; la navigation (UnityEngine.AI) comme sur un sol plat et ouvert, où tout
// point est sur le NavMesh et tout chemin va tout droit ; les surfaces et modificateurs de
// navigation (Unity.AI.Navigation), qui gardent leurs réglages sans rien calculer ; l'allocateur
// de Unity.Collections.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
    }

    public class ParticleSystem : Component
    {
    }

    public class Terrain : Behaviour
    {
        public bool drawHeightmap { get; set; } = true;
        public bool drawTreesAndFoliage { get; set; } = true;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;

        public HeaderAttribute(string header)
        {
            this.header = header;
        }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathInvalid = 2
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Les types d'agents déclarés : un seul, « Humanoid », d'identifiant 0.
        private static readonly List<(int id, string nom)> agents = new List<(int, string)> { (0, "Humanoid") };

        // Sol plat et ouvert : le point est déjà sur le NavMesh.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }

        // Sol plat et ouvert : le chemin va tout droit, du départ à l'arrivée.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        public static int GetSettingsCount() => agents.Count;

        public static NavMeshBuildSettings GetSettingsByIndex(int index) => new NavMeshBuildSettings { agentTypeID = agents[index].id };

        public static string GetSettingsNameFromID(int agentTypeID)
        {
            foreach ((int id, string nom) in agents)
                if (id == agentTypeID) return nom;
            return null;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        // Sur un sol partout navigable, l'agent est sur le NavMesh dès qu'il est actif.
        public bool isOnNavMesh => isActiveAndEnabled;
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }
    }
}

namespace Unity.AI.Navigation
{
    public enum CollectObjects
    {
        All,
        Volume,
        Children
    }

    public class NavMeshSurface : UnityEngine.MonoBehaviour
    {
        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; }
        public UnityEngine.LayerMask layerMask { get; set; } = -1;
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
    }

    public class NavMeshModifier : UnityEngine.MonoBehaviour
    {
        public bool ignoreFromBuild { get; set; }
    }
}

// Unity.Collections : l'allocateur des tampons natifs (ici une simple étiquette).
namespace Unity.Collections
{
    public enum Allocator
    {
        None = 0,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }
}
