/*
 * Builds and lays out the building unlock tree. Start walks all improvement data, groups the
 * entries by family into ImprovementNode objects, and links families through the parent lists of
 * level 1 entries. It also records which heroes and workers each family unlocks and which families
 * the user already owns. Nodes without parents become roots. CreateUIFromNodes then places each
 * subtree depth-first, one column per leaf, passing a running column count from one call to the
 * next.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	/// <summary>
	/// An edge between two families. level is the level of the parent entry that the child's level
	/// 1 entry names.
	/// </summary>
	internal struct ImprovementLink
	{
		public int level;
		public ImprovementNode node;
		public ImprovementLink(int ilevel, ImprovementNode targetNode)
		{
			level = ilevel;
			node = targetNode;
		}
	}

	internal class ImprovementNode
	{
		public string buildingUid;
		public string buildingName;
		/// <summary>
		/// Both dictionaries act as sets of uids: the value is always 1 and duplicates collapse.
		/// </summary>
		public Dictionary<string, int> _heroes = new Dictionary<string, int>(); // named heroes
		public Dictionary<string, int> _workers = new Dictionary<string, int>(); // named workers
		List<ImprovementLink> _childs = new List<ImprovementLink>();
		List<ImprovementLink> _parents = new List<ImprovementLink>();
		public ImprovementNode(string uid, string name)
		{
			buildingUid = uid;
			buildingName = name;
		}

		public List<ImprovementLink> childs
		{
			get { return _childs; }
		}

		public List<ImprovementLink> parents
		{
			get { return _parents; }
		}


		public void AddChild(ImprovementLink child)
		{
			_childs.Add(child);
		}
		public void AddParent(ImprovementLink parent)
		{
			_parents.Add(parent);
		}

	}
	public class UnlockTreeControl : Control
	{
		public UnlockTreeBuilding buildingPrefab; 
		public RectTransform unlockTreePanel;

		Dictionary<string, ImprovementNode> _improvementNodes = new Dictionary<string, ImprovementNode>();
		/// <summary>
		/// Keyed by family; only the presence of a key is checked, never the bool.
		/// </summary>
		Dictionary<string, bool> _unlockedBuildings = new Dictionary<string, bool>();

		protected override void Start()
		{
			base.Start ();

			foreach(var data in Game.instance.data.Improvements.Values)
			{
				if(Game.instance.user.City.improvements.ContainsImprovement(data.uid))
				{
					_unlockedBuildings[data.family] = true;
				}
				
				// Entries with no parent, hero or worker get no node here, though they still count
				// toward _unlockedBuildings above.
				if(string.IsNullOrEmpty(data.parent) && string.IsNullOrEmpty(data.hero) && string.IsNullOrEmpty(data.worker))
				{
					continue;
					
				}

				// construct nodes
				if(!_improvementNodes.ContainsKey(data.family))
					_improvementNodes[data.family] = new ImprovementNode(data.family, data.name);

				if(!string.IsNullOrEmpty(data.parent))
				{
					// Only a family's level 1 entry defines its parents, so higher levels never
					// add links.
					if(data.level == 1)
					{
						// Each name in the comma-separated list is looked up as a key of
						// Improvements. The link carries that entry's level, which SetArrowEnbale
						// later shows.
						string[] parents = data.parent.Split(',');
						foreach(var family in parents)
						{
							ImprovementData parentData = Game.instance.data.Improvements[family];

							if(!_improvementNodes.ContainsKey(parentData.family))
								_improvementNodes[parentData.family] = new ImprovementNode(parentData.family, parentData.name);
							
							_improvementNodes[parentData.family].AddChild (new ImprovementLink(parentData.level, _improvementNodes[data.family]));
							_improvementNodes[data.family].AddParent(new ImprovementLink(parentData.level, _improvementNodes[parentData.family]));
						}
					}
				}
				if(!string.IsNullOrEmpty(data.hero))
				{
					string[] heroes = data.hero.Split(',');
					foreach(var hero in heroes)
					{
						_improvementNodes[data.family]._heroes[hero] = 1;
					}
				}
				
				if(!string.IsNullOrEmpty(data.worker))
				{
					string[] workers = data.worker.Split(',');
					foreach(var worker in workers)
					{
						_improvementNodes[data.family]._workers[worker] = 1;
					}
				}
			}
			
			Debug.Assert(_improvementNodes.Values.Count > 0);
			
			List<ImprovementNode> oldRoots = new List<ImprovementNode>();
			foreach(var node in _improvementNodes.Values)
			{
				// Sorting by level puts children that need a lower parent level further left.
				node.childs.Sort((ImprovementLink l, ImprovementLink r) => { return l.level.CompareTo(r.level)   ;} );
				if(node.parents.Count == 0)
				{
					oldRoots.Add(node);
				}
			}

			int width = 0;
			foreach(var root in oldRoots)
			{
				// Each root tree starts at the next free column, so the trees sit side by side.
				width = CreateUIFromNodes(root, 0, width);
			}
			
		}

		/// <summary>
		/// Returns the next free column after this subtree. A leaf takes one column, while a parent
		/// takes none itself and sits centered over its children. Example: a root with two leaf
		/// children, starting at width 0, gets x = 0*200 + (2/2-0.5)*200 = 100. Its children land
		/// at 0 and 200, and the call returns 2. A family listed under several parents is drawn
		/// once under each.
		/// </summary>
		int CreateUIFromNodes(ImprovementNode rootNode, int depth, int width)
		{
			UnlockTreeBuilding building = Instantiate(buildingPrefab) as UnlockTreeBuilding;
			building.name = rootNode.buildingUid;
			building.image.sprite = Game.instance.assets.GetTexture("building_" + rootNode.buildingUid);
			building.buildingName.text = rootNode.buildingName;
			building.transform.SetParent(unlockTreePanel, false);
			// Node uids are family keys, which matches how _unlockedBuildings is keyed.
			if(!_unlockedBuildings.ContainsKey(rootNode.buildingUid))
			{
				building.Grayout();
			}

			// offset for center
			float centerOffset = rootNode.childs.Count > 0 ? (rootNode.childs.Count / 2.0f - 0.5f) * 200.0f : 0;
			// Adds to the prefab's own local position: 200 units per column and 250 units down per
			// depth level.
			building.transform.localPosition += new Vector3(width * 200 + centerOffset, depth * -250, 0);
			foreach(var worker in rootNode._workers.Keys)
			{
				Worker workerInGame = Game.instance.user.FindWorkerByUid(worker);
				// A worker's head sprite comes from its uid, while a hero's comes from its
				// hdAsset.
				building.AddUnlockWorker(workerInGame.Uid, workerInGame.data.name, !workerInGame.isUnlocked);
			}
			
			foreach(var heroInHood in rootNode._heroes.Keys)
			{
				Customer hero = Game.instance.user.FindCustomerByUid(heroInHood);
				building.AddUnlockHero(hero.data.hdAsset, hero.data.name, hero.isLocked);
			}


			foreach(var child in rootNode.childs)
			{
				// Each child starts at the current column, and the next free column it returns
				// is where the following sibling starts.
				width = CreateUIFromNodes(child.node, depth+1, width);
			}

			// add arrow to next building
			if(rootNode.childs.Count > 0)
			{
				if(rootNode.childs.Count == 1)
				{
					// A single child shows the level its link needs; several children show a plain
					// arrow.
					building.SetArrowEnbale(rootNode.childs[0].level);
				}
				else
				{
					building.SetArrowEnbale(-1);
				}
			}


			return rootNode.childs.Count > 0 ? width : width + 1;

		}

		public void OnClose()
		{
			Game.instance.views.GetView<ViewUnlockTree>().ViewClose();
		}


	}

}
