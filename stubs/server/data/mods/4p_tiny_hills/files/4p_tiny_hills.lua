-- Stand-in map script of 4p_tiny_hills
players = 4
