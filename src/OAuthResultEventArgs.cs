/*
 * Carries the Result of an OAuth login to OAuthResultEvent subscribers; the value is fixed at
 * construction and can only be read.
 */
using System;
using Galvira.AppBase;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace Galvira
{
    // Custom event args.
    public class OAuthResultEventArgs : EventArgs
    {
        private Result m_nOAuthResult;

        public OAuthResultEventArgs(Result nResult)
        {
            this.m_nOAuthResult = nResult;
        }
        public Result OAuthResult
        {
            get
            {
                return m_nOAuthResult;
            }
        }
    }
}
