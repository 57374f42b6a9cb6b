// Stand-in for iTween (iTweenable.iTween): src/ only names the type (an alias and a using), it calls nothing on it.
namespace iTweenable
{
	public class iTween
	{
	}
}
