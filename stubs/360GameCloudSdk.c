/* Stand-in for 360GameCloudSdk, the cloud channel's native sign-in library: a plain replacement. GetTokenBuff
   is handed the launcher's token in lpBuff and leaves it there for the game's login; it answers 1 when there
   is a token, 0 when there is none. */
int GetTokenBuff(char *lpBuff, int nBufLen)
{
	return lpBuff != 0 && nBufLen > 0 && lpBuff[0] != 0;
}
