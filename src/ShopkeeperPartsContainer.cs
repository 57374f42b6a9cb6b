/*
 * Dresses a Spine shopkeeper character from its saved customization and drives its tint materials.
 * Start loads the shared color tables once, binds each part name to its child Attachment, gives
 * each of the five mesh groups its own clone of the tint material, then applies the shopkeeper's
 * parts and colors. Later changes come through the user's change callback, or through the public
 * ChangePart, UnEquipPart and ChangeColor. SetColor only changes alpha on the material clones, so
 * it is re-applied after colors are loaded. The color tables are static and shared by every
 * instance.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Bellanor {
	public class ShopkeeperPartsContainer : MonoBehaviour {

		/// <summary>
		/// Invalid is the value FindPart returns when no family matches; it has no entry in
		/// partTypeToName, so the loops over that map never reach it.
		/// </summary>
		public enum PartTypes {
			Hair = 0,
			Face,
			Tattoo,
			Hat,
			Cape,
			Wings,
			leftArm,
			Invalid,
		};

		/// <summary>
		/// Invalid has no case in ChangeColor, so passing it does nothing.
		/// </summary>
		public enum PartColor {
			Skin,
			Hair,
			Shirt,
			Pants,
			Eyes,
			Invalid
		};

		public bool isBack;

		private string _defaultSkin = "color_skin_white";
		private string _defaultHair = "color_hair_orange";
		private string _defaultShirt = "color_shirt_green";
		private string _defaultPants = "color_pants_white";
		private string _defaultEyes = "color_eyes_black";

		public Material skinTintMaterial;

		private Material _skinMaterialClone;

		public SkeletonUtilitySubmeshRenderer[] skinMeshes;

		private Material _hairMaterialClone;

		public SkeletonUtilitySubmeshRenderer[] hairMeshes;

		private Material _shirtMaterialClone;

		public SkeletonUtilitySubmeshRenderer[] shirtMeshes;

		private Material _pantsMaterialClone;

		public SkeletonUtilitySubmeshRenderer[] pantsMeshes;

		private Material _eyesMaterialClone;

		public SkeletonUtilitySubmeshRenderer[] eyesMeshes;

		/// <summary>
		/// Captures a material's shader and color when it is built; later changes to the material
		/// do not update it.
		/// </summary>
		public struct CustomMaterialInfo {
			public Material material;
			public Shader shader;
			public Color color;

			public CustomMaterialInfo(Material mat) {
				material = mat;
				shader = mat.shader;
				color = mat.color;
			}
		}

		/// <summary>
		/// Keyed by the child object names of the color prefabs; filled once by InitColors and
		/// shared by all instances.
		/// </summary>
		private static Dictionary<String, CustomMaterialInfo> _skinColors;
		private static Dictionary<String, CustomMaterialInfo> _hairColors;
		private static Dictionary<String, CustomMaterialInfo> _shirtColors;
		private static Dictionary<String, CustomMaterialInfo> _pantsColors;
		private static Dictionary<String, CustomMaterialInfo> _eyesColors;

		public static Dictionary<PartColor, Dictionary<String, CustomMaterialInfo>> PartsColors = new Dictionary<PartColor, Dictionary<string, CustomMaterialInfo>>();

		public Shopkeeper shopKeeper;

		public bool isFemale {
			// With no explicit shopkeeper, female means gender is exactly "f"; with one, any
			// gender other than "m" counts as female.
			get { return shopKeeper == null ? Game.instance.currentShopUser.Shopkeeper.gender == "f" : shopKeeper.gender != "m"; }
		}

		private Color _color = Color.white;

		/// <summary>
		/// Passed to each attachment on ChangePart; set by ScaleSorting.
		/// </summary>
		private int _sortingScale = 1;

		private Dictionary<PartTypes, Attachment> _attachments = new Dictionary<PartTypes, Attachment>();

		private SkeletonAnimation _skeleton;

		public static Dictionary<PartTypes, string> partTypeToName = new Dictionary<PartTypes, string> {
			{PartTypes.Hair, "hair"},
			{PartTypes.Face, "face"},
			{PartTypes.Tattoo, "tattoo"},
			{PartTypes.Hat, "hat"},
			{PartTypes.Cape, "cape"},
			{PartTypes.Wings, "wings"},
			{PartTypes.leftArm, "leftArm"},
		};

		private void Start()
		{
			InitColors();
			// Every part name needs a child object with an Attachment, or the lookup below fails.
			foreach (KeyValuePair<PartTypes, string> kvp in partTypeToName)
			{
				Transform t = transform.FindChild(kvp.Value);
				_attachments[kvp.Key] = t.GetComponent<Attachment>();
				Debug.Assert(_attachments[kvp.Key] != null);
			}

			// Only an instance showing the current user's shopkeeper listens for changes;
			// OnDestroy removes the handler under the same test.
			if (shopKeeper == null && Game.instance.user != null) {
				Game.instance.user.Shopkeeper.callbackContext.onChanges += OnShopkeeper;
			}
			// Without a tint material the five clones stay null and the Change*Color calls in
			// UpdateShopkeeperParts would fail on them.
			if (skinTintMaterial != null) {
				_skinMaterialClone = Instantiate(skinTintMaterial) as Material;
				foreach(var r in skinMeshes)
				{
					r.overrideMaterial = _skinMaterialClone;
					r.sortingOrder = 0;
				}

				_hairMaterialClone = Instantiate(skinTintMaterial) as Material;
				foreach(var r in hairMeshes)
				{
					r.overrideMaterial = _hairMaterialClone;
					r.sortingOrder = 0;
				}

				_shirtMaterialClone = Instantiate(skinTintMaterial) as Material;
				foreach(var r in shirtMeshes)
				{
					r.overrideMaterial = _shirtMaterialClone;
					r.sortingOrder = 0;
				}

				_pantsMaterialClone = Instantiate(skinTintMaterial) as Material;
				foreach(var r in pantsMeshes)
				{
					r.overrideMaterial = _pantsMaterialClone;
					r.sortingOrder = 0;
				}

				_eyesMaterialClone = Instantiate(skinTintMaterial) as Material;
				foreach(var r in eyesMeshes)
				{
					r.overrideMaterial = _eyesMaterialClone;
					r.sortingOrder = 0;
				}
			}

			UpdateShopkeeperParts();
			// Runs after the colors are applied because those calls replace each clone's alpha,
			// and this restores the stored one.
			SetColor(_color);
		}

		private void OnDestroy() {
			if (shopKeeper == null && Game.instance.user != null) {
				Game.instance.user.Shopkeeper.callbackContext.onChanges -= OnShopkeeper;
			}
		}

		private void OnShopkeeper(object sender, CallbackArgs e) {
			UpdateShopkeeperParts();
		}

		public void UpdateShopkeeperParts()
		{
			if (_skeleton == null)
			{
				_skeleton = GetComponent<SkeletonAnimation>();
			}

			// With no user nothing is applied, including colors.
			if (Game.instance.user == null)
				return;
			
			Shopkeeper shopkeeper = shopKeeper == null ? Game.instance.currentShopUser.Shopkeeper : shopKeeper;
			// A part whose id is null or unknown to the customization data is skipped and keeps
			// its current attachment.
			foreach (PartTypes typeOfPart in partTypeToName.Keys)
			{
				string cUID = shopkeeper.GetCustomization(typeOfPart);

				if (cUID != null && Game.instance.data.shopkeeperCustomizationsData.ContainsKey(cUID))
				{
					ShopkeeperCustomizationData cData = cUID != null ? Game.instance.data.shopkeeperCustomizationsData[cUID] : null;
					ChangePart(_attachments[typeOfPart], cData);
				}
			}
						
			// A full-head hat hides the hair meshes, face and tattoo; no hat, or a partial one,
			// shows them.
			ShopkeeperCustomizationData hatCData = shopkeeper.hat != null ? Game.instance.data.shopkeeperCustomizationsData[shopkeeper.hat] : null;
			if (hatCData == null)
			{
				UpdateVisibleHead(true);
			}
			else
			{
				UpdateVisibleHead(hatCData.fullHead == false);
			}

			ChangeSkinColor(shopkeeper.color_skin);
			ChangeHairColor(shopkeeper.color_hair);
			ChangeShirtColor(shopkeeper.color_shirt);
			ChangePantsColor(shopkeeper.color_pants);
			ChangeEyesColor(shopkeeper.color_eyes);
		}

		private void UpdateVisibleHead(bool visible) {
			foreach(SkeletonUtilitySubmeshRenderer r in hairMeshes) {
				r.gameObject.SetActive(visible);
			}
			_attachments[PartTypes.Face].gameObject.SetActive(visible);
			_attachments[PartTypes.Tattoo].gameObject.SetActive(visible);
		}

		private void ChangePart(Attachment attachment, ShopkeeperCustomizationData cData)
		{
			// A null item clears the part with neutral values: not female, not back, scale 1.
			if (cData != null) {
				attachment.ChangePart(cData.uid, isFemale, isBack, _sortingScale);
			} else {
				attachment.ChangePart(null, false, false, 1);
			}
			// Every other attachment is told about the change so it can adjust to its neighbours.
			foreach(var a in _attachments.Values) {
				if(a != attachment) {
					a.OnOtherAttachementChange();
				}
			}
		}

		/// <summary>
		/// Matches the item's family to a part name, e.g. family "hat" gives Hat; a family with no
		/// match gives Invalid.
		/// </summary>
		private PartTypes FindPart(ShopkeeperCustomizationData cData) {
			PartTypes partType = PartTypes.Invalid;
			foreach (KeyValuePair<PartTypes, string> kvp in partTypeToName)
			{
				if (kvp.Value == cData.family)
				{
					partType = kvp.Key;
					break;
				}
			}
			return partType;
		}

		public void UnEquipPart(ShopkeeperCustomizationData cData) {
			PartTypes partType = FindPart(cData);
			if(partType == PartTypes.Invalid) {
				return;
			}
			ChangePart(_attachments[partType], null);
			
			// Taking off a hat always brings the head parts back.
			if(partType == PartTypes.Hat) {
				UpdateVisibleHead(true);
			}
		}

		public void ChangePart(ShopkeeperCustomizationData cData) {
			PartTypes partType = FindPart(cData);
			if(partType == PartTypes.Invalid) {
				return;
			}
			Attachment attachment = _attachments[partType];
			ChangePart(attachment, cData);

			if(partType == PartTypes.Hat) {
				UpdateVisibleHead(cData.fullHead == false);
			}
		}

		/// <summary>
		/// Removes the attachment from every skeleton slot whose bone name differs from the part's
		/// name, then sets the animation to "idle".
		/// </summary>
		private void ShowOnlyPart(PartTypes partToShow)
		{
			foreach(Spine.Slot slot in _skeleton.skeleton.Slots)
			{
				if(slot.Data.BoneData.name != partTypeToName[partToShow])
				{
					slot.attachment = null;
				}
			}
			_skeleton.AnimationName = "idle";
		}

		/// <summary>
		/// Deactivates the attachment whose object name matches the part's name.
		/// </summary>
		private void HideAttachment(PartTypes typeToHide)
		{
			foreach(Attachment attachement in _attachments.Values)
			{
				if(attachement.gameObject.name == partTypeToName[typeToHide])
				{
					attachement.gameObject.SetActive(false);
				}
			}
		}

		public void ChangeColor(PartColor color, String colorName) {
			switch(color) {
				case PartColor.Skin:
					ChangeSkinColor(colorName);
					break;
				case PartColor.Hair:
					ChangeHairColor(colorName);
					break;
				case PartColor.Shirt:
					ChangeShirtColor(colorName);
					break;
				case PartColor.Eyes:
					ChangeEyesColor(colorName);
					break;
				case PartColor.Pants:
					ChangePantsColor(colorName);
					break;
			}
		}

		private void ChangeSkinColor(String colorName)
		{
			// CopyPropertiesFromMaterial also copies the main texture, so the clone's texture is
			// kept and put back after the copy.
			colorName = colorName != null ? colorName : _defaultSkin;
			Texture text = _skinMaterialClone.mainTexture;
			_skinMaterialClone.shader = _skinColors[colorName].shader;
			_skinMaterialClone.CopyPropertiesFromMaterial(_skinColors[colorName].material);
			_skinMaterialClone.mainTexture = text;
		}

		private void ChangeHairColor(String colorName)
		{
			// Unlike skin, only color and shader are taken; a null name falls back to the default,
			// and an unknown name throws.
			colorName = colorName != null ? colorName : _defaultHair;
			_hairMaterialClone.color = _hairColors[colorName].color;
			_hairMaterialClone.shader = _hairColors[colorName].shader;
		}

		private void ChangeShirtColor(String colorName)
		{
			colorName = colorName != null ? colorName : _defaultShirt;
			_shirtMaterialClone.color = _shirtColors[colorName].color;
			_shirtMaterialClone.shader = _shirtColors[colorName].shader;
		}

		private void ChangeEyesColor(String colorName)
		{
			colorName = colorName != null ? colorName : _defaultEyes;
			_eyesMaterialClone.color = _eyesColors[colorName].color;
			_eyesMaterialClone.shader = _eyesColors[colorName].shader;
		}

		private void ChangePantsColor(String colorName)
		{
			colorName = colorName != null ? colorName : _defaultPants;
			_pantsMaterialClone.color = _pantsColors[colorName].color;
			_pantsMaterialClone.shader = _pantsColors[colorName].shader;
		}

		private void InitColors()
		{
			// The skin table doubles as the flag for all five tables, so they are loaded once per
			// run.
			if (_skinColors != null)
				return;

			_skinColors = new Dictionary<string, CustomMaterialInfo>();
			// Each child of the cloned prefab stands for one color option; its name is the key,
			// and the clone is destroyed once read.
			GameObject g = Game.instance.assets.CloneGameObject("ShopkeeperSkinColors");
			foreach(Transform t in g.transform)
			{
				_skinColors[t.name] = new CustomMaterialInfo(t.renderer.material);
			}
			PartsColors[PartColor.Skin] = _skinColors;
			Game.instance.DestroyObject(g);

			_hairColors = new Dictionary<string, CustomMaterialInfo>();
			g = Game.instance.assets.CloneGameObject("ShopkeeperHairColors");
			foreach(Transform t in g.transform)
			{
				_hairColors[t.name] = new CustomMaterialInfo(t.renderer.material);
			}
			PartsColors[PartColor.Hair] = _hairColors;
			Game.instance.DestroyObject(g);

			_shirtColors = new Dictionary<string, CustomMaterialInfo>();
			g = Game.instance.assets.CloneGameObject("ShopkeeperShirtColors");
			foreach(Transform t in g.transform)
			{
				_shirtColors[t.name] = new CustomMaterialInfo(t.renderer.material);
			}
			PartsColors[PartColor.Shirt] = _shirtColors;
			Game.instance.DestroyObject(g);

			_pantsColors = new Dictionary<string, CustomMaterialInfo>();
			g = Game.instance.assets.CloneGameObject("ShopkeeperPantsColors");
			foreach(Transform t in g.transform)
			{
				_pantsColors[t.name] = new CustomMaterialInfo(t.renderer.material);
			}
			PartsColors[PartColor.Pants] = _pantsColors;
			Game.instance.DestroyObject(g);

			_eyesColors = new Dictionary<string, CustomMaterialInfo>();
			g = Game.instance.assets.CloneGameObject("ShopkeeperEyesColors");
			foreach(Transform t in g.transform)
			{
				_eyesColors[t.name] = new CustomMaterialInfo(t.renderer.material);
			}
			PartsColors[PartColor.Eyes] = _eyesColors;
			Game.instance.DestroyObject(g);
		}

		/// <summary>
		/// Only the alpha of c reaches the material clones, e.g. c = (1, 0, 0, 0.5) keeps each
		/// clone's RGB and sets alpha 0.5; attachments get the full color.
		/// </summary>
		public void SetColor(Color c) {

			if (_skinMaterialClone != null) {
				_skinMaterialClone.color = new Color(_skinMaterialClone.color.r, _skinMaterialClone.color.g, _skinMaterialClone.color.b, c.a);
			}

			if (_hairMaterialClone != null) {
				_hairMaterialClone.color = new Color(_hairMaterialClone.color.r, _hairMaterialClone.color.g, _hairMaterialClone.color.b, c.a);
			}

			if (_shirtMaterialClone) {
				_shirtMaterialClone.color = new Color(_shirtMaterialClone.color.r, _shirtMaterialClone.color.g, _shirtMaterialClone.color.b, c.a);
			}

			if (_pantsMaterialClone) {
				_pantsMaterialClone.color = new Color(_pantsMaterialClone.color.r, _pantsMaterialClone.color.g, _pantsMaterialClone.color.b, c.a);
			}

			if (_eyesMaterialClone) {
				_eyesMaterialClone.color = new Color(_eyesMaterialClone.color.r, _eyesMaterialClone.color.g, _eyesMaterialClone.color.b, c.a);
			}

			foreach(var attachment in _attachments.Values) {
				attachment.SetColor(c);
			}

			_color = c;
		}

		/// <summary>
		/// Offsets are multiplied in place, so calls add up: scale 2 twice makes an offset of 3
		/// into 12.
		/// </summary>
		public void ScaleSorting(int scale) {
			_sortingScale = scale;
			ParentSorting[] sortings = GetComponentsInChildren<ParentSorting>();
			foreach(var sorting in sortings) {
				sorting.SortingOffset *= scale;
				sorting.UpdateSorting();
			}
		}
	}
}
