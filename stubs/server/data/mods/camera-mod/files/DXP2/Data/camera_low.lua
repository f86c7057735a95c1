MaxDistance = 90
DefaultDistance = 45
