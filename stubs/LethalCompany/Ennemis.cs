// Stand-in des classes du jeu Lethal Company (Assembly-CSharp) : les monstres (EnemyAI) et le
// Masqué (MaskedPlayerEnemy).
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public bool isEnemyDead;
    public bool isOutside;
    public float AIIntervalTime = 0.2f;

    // Temps restant avant le prochain tour d'IA.
    private float attenteIA;

    // Sur le serveur, un tour d'IA toutes les AIIntervalTime secondes.
    public virtual void Update()
    {
        if (!IsServer)
        {
            return;
        }
        attenteIA -= Time.deltaTime;
        if (attenteIA <= 0f)
        {
            attenteIA = AIIntervalTime;
            DoAIInterval();
        }
    }

    public virtual void DoAIInterval()
    {
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }
}

public class MaskedPlayerEnemy : EnemyAI
{
    // Nombre de fois où chaque corps de méthode a tourné.
    public int toursIA;
    public int contacts;
    public int misesAJour;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        toursIA++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        contacts++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        misesAJour++;
    }
}
