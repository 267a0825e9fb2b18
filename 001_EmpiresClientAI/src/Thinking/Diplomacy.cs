/*
 * Holds the diplomacy step; its ChangeRelations currently sends nothing.
 */
namespace Empires.Client.AI.Thinking
{
    internal sealed class Diplomacy
    {
        private readonly AI ai;

        public Diplomacy(AI ai)
        {
            this.ai = ai;
        }

        public void ChangeRelations() { }
    }
}
