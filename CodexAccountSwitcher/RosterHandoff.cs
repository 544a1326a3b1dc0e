/*
 * Tells the window whether a desktop continuation hand-off is still under way, so closing the
 * window can stop it first instead of leaving it half done.
 */
namespace CodexAccountSwitcher
{
    public static class RosterHandoff
    {
        /// <summary>
        /// True while the workflow holds a hand-off; a pending quota wait alone does not count.
        /// </summary>
        public static bool Exists(DesktopContinuationWorkflow workflow)
        {
            return workflow != null && workflow.HasHandoff;
        }
    }
}
