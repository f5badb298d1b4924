/*
 * In Awake, sets each listed material's render queue to its group's value, skipping null slots,
 * and then destroys this component; if the static flag is already set, it destroys itself without
 * changing anything.
 */
using UnityEngine;

public class RenderQueueSetter : MonoBehaviour 
{
	[System.Serializable]
	public class QueueGroup
	{
		public int queue;
		public Material[] materials;		
	}
	public QueueGroup[]	queueGroups;
	
	static bool queuesSet = false;
	
	void Awake () 
	{
		if( queuesSet )
		{
			// Fallback in case there are multiple 
			Destroy( this );
			return;
		}
		
		foreach( QueueGroup qg in queueGroups )
		{
			for( int i = 0; i < qg.materials.Length; i++ )
			{
				if (qg.materials[i] != null)
					qg.materials[i].renderQueue = qg.queue;
			}
		}
		Destroy( this );
	}
}
