/*
 * Install takes the game but changes nothing, since its body is empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GustUI.Managers;
using Microsoft.Xna.Framework;

namespace RalriTor.Data;

static class QuitGuard
{
	public static void Install(Game game)
	{
	}
}
