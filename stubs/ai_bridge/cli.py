# Stand-in for the AI Bridge package entry point; BridgeQuotaReader only checks that this file exists beside bridge_cli.py.
