/*
 * The bartender shows a pop-in bubble with the enlarged "fragment" image. When clicking is
 * allowed, it opens the blueprints view and plays its sound.
 */
namespace Bellanor
{
public class BartenderAI : BaseAI
{
  protected override void OnStart()
  {
    _bubble.UpdateInnerImage("fragment");
    _bubble.UpdateInnerImageScale(new UnityEngine.Vector3(2.7f, 2.7f, 1.2f));
    // Clicks on the bubble reach the same handler as clicks on the character.
    _bubble.OnClick += this.OnInputMouseUpAsButton;
    _bubble.PopIn();

    PlayAnimation(IDLE_ANIM);
  }

  protected override void OnDestroy()
  {
    _bubble.OnClick -= this.OnInputMouseUpAsButton;
  }

  protected override void OnInputMouseUpAsButton()
  {
    if (CanClick())
    {
      ViewBlueprints view = Game.instance.views.ViewCreate<ViewBlueprints>();
      view.ViewShow();

      Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen, null, eSoundId.eInvalidSoundId, 1f, 1f);
    }
  }
}
}
