-- Stand-in map script of 2p_tiny_lake
players = 2
