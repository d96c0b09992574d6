/*
 * Empty MonoBehaviour; it imports AutoServer but declares no members.
 */
using UnityEngine;
using AutoServer;

namespace GameClient
{
	public class ChromeConnector : MonoBehaviour
	{
	}
}
