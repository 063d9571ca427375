/*
 * Carries one string, SessionState, with no logic; it stays null unless set.
 */
using System;
using Applications.Chat.Data.Abstract;
using System.Text.Json.Serialization;

namespace Applications.Chat.Data
{
    public class UIStatusIndication
    {
        public String SessionState;
    }
}
