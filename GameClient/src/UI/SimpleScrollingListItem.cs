/*
 * A scrolling list row that finds its labels, digit animations and background by fixed child names
 * under its RectTransform: NameText, RatingText, WorldPositionText and Background. A missing child
 * makes the lookup throw, because Find returns null. The constructor reads worldPositionLabel and
 * ratingLabel right after the base constructor, so those fields must already be set by then.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI
{
	public class SimpleScrollingListItem : AutoScrollingListItem
	{
		private Animation worldPositionLabelAnim;
		private Animation ratingLabelAnim;

		public SimpleScrollingListItem(RectTransform rectTransform)
			: base(rectTransform)
		{
			worldPositionLabelAnim = worldPositionLabel.GetComponent<Animation>();
			ratingLabelAnim = ratingLabel.GetComponent<Animation>();
		}

		public override AutoScrollingListItem Clone()
		{
			// The instantiated copy has no parent, so the caller must place it in a hierarchy.
			var newItem = new SimpleScrollingListItem(GameObject.Instantiate(rectTransform.gameObject).GetComponent<RectTransform>());
			newItem.SetNameLabel(nameLabel.text);
			return newItem;
		}

		protected override Text FindNameLabel()
		{
			return rectTransform.Find("NameText").GetComponent<Text>();
		}

		protected override Text FindRatingLabel()
		{
			return rectTransform.Find("RatingText").GetComponent<Text>();
		}

		protected override Text FindWorldPositionLabel()
		{
			return rectTransform.Find("WorldPositionText").GetComponent<Text>();
		}

		protected override IObjectConcealer FindBackgroundConcealer()
		{
			return new SimpleObjectConcealer(rectTransform.Find("Background").gameObject);
		}

		protected override AnimatedDigitsText FindPositionTextAnim()
		{
			// The WorldPositionText and RatingText children each carry both a Text and an
			// AnimatedDigitsText component.
			return rectTransform.Find("WorldPositionText").GetComponent<AnimatedDigitsText>();
		}

		protected override AnimatedDigitsText FindRatingTextAnim()
		{
			return rectTransform.Find("RatingText").GetComponent<AnimatedDigitsText>();
		}
	}
}
