/*
 * Base for the result states, exposing the owning machine typed as QuestResultMachine; the as-cast
 * yields null for any other machine type.
 */
namespace Bellanor
{
  public class QuestResultState : State
  {
    public QuestResultMachine Machine
    {
      get { return _Machine as QuestResultMachine; }
    }
  }
}
